/*
 * Checks connection to MediaMonkey, playback, seeking, volume and starting or closing MediaMonkey
 * through the server. The checks read the status object that replies carry. Run and Status are the
 * request helpers the other test classes also use. Both send command, string arguments and JSON
 * through ServerProcess.Request. Status also sets "ns" so the reply includes the player status,
 * and it fails the test unless the command succeeded. Status fields that are off or zero are left
 * out of the object, which is why several checks expect null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Network;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Connecting to MediaMonkey, playback and the status, through the real server and the MediaMonkey stand-in
    /// (whose now-playing list starts as the sample library's 15 tracks in id order).
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// Every argument is sent as a string, and a null JSON part becomes an empty object.
        /// Request adds the version and client id.
        /// </summary>
        internal static JObject Run(ServerProcess server, Commands c, JObject json, params object[] args) =>
            server.Request(new JObject { ["c"] = (int)c, ["a"] = new JArray(args.Select(a => a.ToString())), ["j"] = json ?? new JObject() });

        /// <summary>Runs the command with `ns: true` and returns the status that rides on its reply.</summary>
        internal static JObject Status(ServerProcess server, Commands c, params object[] args)
        {
            // "ns": true asks the server to attach the status to this reply, which saves a
            // separate GetStatus call.
            var reply = server.Request(new JObject { ["c"] = (int)c, ["a"] = new JArray(args.Select(a => a.ToString())), ["j"] = new JObject(), ["ns"] = true });
            Assert.Equal((int)NetworkStatus.Success, reply.Value<int>("s"));
            return (JObject)reply["ns"];
        }

        [Fact]
        public void ConnectsToMediaMonkeyStartedAfterTheServer()
        {
            using (var server = new ServerProcess())
            {
                // With no MediaMonkey listening, the server still answers, but with the
                // NoMediaMonkey code.
                Assert.Equal((int)NetworkStatus.NoMediaMonkey, server.Send(Commands.GetStatus).Value<int>("s"));
                using (new MediaMonkeyProcess())
                {
                    // Polls for up to 60 seconds, because the server must notice and connect to
                    // the player started after it.
                    ServerProcess.WaitFor(() => server.Send(Commands.GetStatus).Value<int>("s") == 0, 60);
                    Run(server, Commands.Play, null);
                    var status = (JObject)server.Send(Commands.GetStatus)["ns"];
                    // The state of the fresh MediaMonkey process after Play: first track of 15, at
                    // index 0.
                    Assert.Equal(1, status.Value<int>("p"));
                    Assert.Equal(1, status.Value<int>("cid"));
                    Assert.Equal(0, status.Value<int>("i"));
                    Assert.Equal(15, status.Value<int>("l"));
                    Assert.Equal(100, status.Value<int>("v"));
                    Assert.Equal(100, status.Value<int>("b"));
                    Assert.Equal(8, status.Value<int>("cu"));
                }
            }
        }

        [Fact]
        public void PlaybackCommandsDriveThePlayer()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Pause and Play read the state that the helper's listeners keep, with no status asked in between.
                Run(server, Commands.Play, null);
                Run(server, Commands.Pause, null);
                Run(server, Commands.Play, null);
                Assert.Equal(1, Status(server, Commands.GetStatus).Value<int>("p"));
                // Toggle from playing removes "p", and the second Toggle brings it back.
                Assert.Null(Status(server, Commands.Toggle)["p"]);
                Assert.Equal(1, Status(server, Commands.Toggle).Value<int>("p"));
                Assert.Equal(2, Status(server, Commands.NextSong).Value<int>("cid"));
                Assert.Equal(1, Status(server, Commands.PreviousSong).Value<int>("cid"));

                // Stop clears both the playing flag and the current id, and it resets the position
                // to 0.
                var stopped = Status(server, Commands.Stop);
                Assert.Null(stopped["p"]);
                Assert.Null(stopped["cid"]);
                Assert.Equal(0, stopped.Value<int>("pMs"));

                Assert.Equal(1, Status(server, Commands.StopAfterCurrent, 1).Value<int>("sac"));
                // Argument 1 turns stop-after-current on and 0 turns it off again, which again
                // drops the field.
                Assert.Null(Status(server, Commands.StopAfterCurrent, 0)["sac"]);
                Assert.Equal(1, Status(server, Commands.ToggleShuffle).Value<int>("s"));
                Assert.Equal(1, Status(server, Commands.ToggleContinuous).Value<int>("cp"));
                Assert.Equal(1, Status(server, Commands.ToggleAutoDJ).Value<int>("dj"));
                var toggledBack = Status(server, Commands.ToggleShuffle);
                // Toggling shuffle again clears only "s", and continuous play stays on.
                Assert.Null(toggledBack["s"]);
                Assert.Equal(1, toggledBack.Value<int>("cp"));
            });
        }

        [Fact]
        public void SeeksWithinTheTrack()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // "Headlights" is 214000 ms long; paused, the position stays where a seek puts it.
                Run(server, Commands.Play, null);
                Run(server, Commands.Pause, null);
                // "secs" seeks to an absolute 100000 ms.
                Assert.Equal(100000, Status(server, Commands.Playback, "secs", 100000).Value<int>("pMs"));
                // "m" moves back: 100000 - 30000 = 70000.
                Assert.Equal(70000, Status(server, Commands.Playback, "m", 30000).Value<int>("pMs"));
                // 70000 - 90000 would be negative, so the position stops at 0.
                Assert.Equal(0, Status(server, Commands.Playback, "m", 90000).Value<int>("pMs"));
                // "p" moves forward from the current position: 0 + 5000.
                Assert.Equal(5000, Status(server, Commands.Playback, "p", 5000).Value<int>("pMs"));
                // A bare number is a percentage of the track: 25% of 214000 ms = 53500.
                Assert.Equal(53500, Status(server, Commands.Playback, 25).Value<int>("pMs"));
            });
        }

        [Fact]
        public void ACommandWaitsUntilTheOneBeforeItEnds()
        {
            MediaMonkeyProcess.WithServer((server, mm) =>
            {
                // A player that stops answering holds up Play, and the next client's command waits behind it.
                Process.Start("kill", "-STOP " + mm.Process.Id).WaitForExit();
                try
                {
                    var play = Task.Run(() => Run(server, Commands.Play, null));
                    // Gives Play time to reach the server before the second request is sent.
                    Thread.Sleep(1000);
                    // A separate TCP connection acts as a second client. Command 15 is GetVersion,
                    // as RulesTests deserializes it, and the reply echoes the version "100" that
                    // was sent.
                    var version = Task.Run(() =>
                    {
                        using (var tcp = new TcpClient("127.0.0.1", server.Port))
                            return JObject.Parse(ServerProcess.Exchange(tcp.GetStream(), "{\"c\":15,\"cv\":100}"));
                    });
                    // The version request must still be waiting after 3 seconds, though it never
                    // touches the player.
                    Assert.False(version.Wait(3000));
                    Process.Start("kill", "-CONT " + mm.Process.Id).WaitForExit();
                    Assert.Equal(0, play.Result.Value<int>("s"));
                    Assert.Equal("100", version.Result.Value<string>("d"));
                }
                finally
                {
                    // Resumes the frozen process even when an assertion fails.
                    Process.Start("kill", "-CONT " + mm.Process.Id).WaitForExit();
                }
            });
        }

        [Fact]
        public void SetsVolumeAndBalance()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Each setter's reply status shows the value just set.
                Assert.Equal(40, Status(server, Commands.MMVolume, 40).Value<int>("v"));
                Assert.Equal(150, Status(server, Commands.SetBalance, 150).Value<int>("b"));
                Assert.Equal(0, Status(server, Commands.SetBalance, 0).Value<int>("b"));
            });
        }

        [Fact]
        public void StartsAndClosesMediaMonkey()
        {
            var home = ServerProcess.HomeWithClients(("admin", new JObject { ["Read"] = true, ["ComputerFull"] = true }));
            // MediaMonkeyPath tells the server which executable StartMediaMonkey launches. No
            // MediaMonkey process is started by the test itself.
            using (var server = new ServerProcess(new JObject { ["MediaMonkeyPath"] = MediaMonkeyProcess.Executable }, home))
            {
                try
                {
                    // The default client may start MediaMonkey but not close it.
                    Assert.Equal(0, Run(server, Commands.StartMediaMonkey, null).Value<int>("s"));
                    ServerProcess.WaitFor(() => server.Send(Commands.GetStatus).Value<int>("s") == 0, 60);
                    // The default client is not in the client file with ComputerFull, so closing
                    // is refused.
                    Assert.Equal((int)NetworkStatus.InvalidElevation, Run(server, Commands.KillMediaMonkey, null).Value<int>("s"));

                    server.ClientId = "admin";
                    Assert.Equal(0, Run(server, Commands.KillMediaMonkey, null).Value<int>("s"));
                    // Right after the kill, the server reports that no player is connected.
                    Assert.Equal((int)NetworkStatus.NoMediaMonkey, server.Send(Commands.GetStatus).Value<int>("s"));
                }
                finally
                {
                    // A stand-in the server started and did not close.
                    foreach (var p in Process.GetProcessesByName("MediaMonkey").Where(p => ParentOf(p) == server.Process.Id)) p.Kill();
                }
            }
        }

        private static int ParentOf(Process p)
        {
            // Fields in /proc/<pid>/stat after the ')' that closes the command name are " state
            // ppid ...". Splitting on spaces gives "", state, ppid, so index 2 is the parent id. A
            // process that is gone throws IOException and gets -1, which matches no server.
            try { return int.Parse(File.ReadAllText("/proc/" + p.Id + "/stat").Split(')')[1].Split(' ')[2]); }
            catch (IOException) { return -1; }
        }
    }
}

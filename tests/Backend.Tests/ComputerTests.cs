/*
 * Drives a running server through its computer, volume and sleep-timer commands and checks each
 * effect where it lands: in the log of Windows calls at server.Win32Log, in the windows xdotool
 * reports, or in the "ns" part of the status reply. Permissions come from client entries written
 * by HomeWithClients, and each request is sent as whichever ClientId is set at the time. Two tests
 * work inside this process instead. One mutes the default render endpoint, a single static object
 * shared by every enumerator, and restores it afterwards. The other swaps environment variables
 * for a sleep timer and restores them in a finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MediaMonkey_Remote_Library;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.MediaMonkey;
using NAudio.CoreAudioApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The computer menu, the system volume and the sleep timer, through the real start program
    /// with the Windows stand-ins of stubs/win32 and stubs/NAudio.
    /// </summary>
    public class ComputerTests
    {
        /// <summary>
        /// A missing log file reads as no lines, so the count taken before the first command is 0
        /// rather than an exception.
        /// </summary>
        private static string[] Log(ServerProcess server) =>
            File.Exists(server.Win32Log) ? File.ReadAllLines(server.Win32Log) : new string[0];

        [Fact]
        public void ComputerCommandsReachTheirWindowsCalls()
        {
            // "full" holds ComputerFull and "limited" holds ComputerLimited; the test switches
            // between them by setting ClientId.
            var home = ServerProcess.HomeWithClients(("full", new JObject { ["ComputerFull"] = true }), ("limited", new JObject { ["ComputerLimited"] = true }));
            using (var server = new ServerProcess(home: home))
            {
                server.ClientId = "full";
                // Each command is paired with the exact log line it must produce; the limited
                // check further down relies on this list's length.
                var calls = new (Commands, string)[]
                {
                    (Commands.ComputerHibernate, "SetSuspendState(1, 0, 0)"),
                    (Commands.ComputerSleep, "SetSuspendState(0, 0, 0)"),
                    (Commands.ComputerLock, "LockWorkStation()"),
                    (Commands.ComputerScreenOff, "SendMessage(0xFFFF, 0x0112, 0xF170, 2)"),
                    (Commands.ComputerScreenOn, "SendMessage(0xFFFF, 0x0112, 0xF170, -1)"),
                    (Commands.ComputerScreenSaver, "SendMessage(0xFFFF, 0x0112, 0xF140, 0)"),
                    (Commands.ComputerShutDown, "shutdown.exe /s /t 0"),
                    (Commands.ComputerRestart, "shutdown.exe /r /t 0")
                };
                foreach (var (command, call) in calls)
                {
                    // The length is taken before sending so the wait below is for a line this
                    // command adds, not one left by an earlier command.
                    var count = Log(server).Length;
                    // Status 0 only means the command was accepted; the Windows call may be logged
                    // later, hence the wait before reading the last line.
                    Assert.Equal(0, ServerTests.Status(server.Send(command)));
                    ServerProcess.WaitFor(() => Log(server).Length > count, 10);
                    Assert.Equal(call, Log(server).Last());
                }

                // From here requests go out as the limited client.
                server.ClientId = "limited";
                Assert.Equal(0, ServerTests.Status(server.Send(Commands.ComputerScreenOff)));
                // Shutdown needs more than ComputerLimited grants, so it is refused with
                // InvalidElevation while screen-off above is accepted.
                Assert.Equal((int)NetworkStatus.InvalidElevation, ServerTests.Status(server.Send(Commands.ComputerShutDown)));
                // Gives a refused call time to be logged by mistake before the log is checked.
                Thread.Sleep(1000);
                // The loop added one line per command, so skipping calls.Length lines leaves only
                // what the limited client caused: the screen-off call and no shutdown.
                Assert.Equal(new[] { "SendMessage(0xFFFF, 0x0112, 0xF170, 2)" }, Log(server).Skip(calls.Length));
            }
        }

        [Fact]
        public void BlackScreenCoversTheDisplayUntilAKey()
        {
            // getdisplaygeometry prints width and height with a space, for example "1024 768";
            // this turns it into "1024x768" to match the geometry text of a window.
            var size = ServerProcess.Xdotool("getdisplaygeometry").Trim().Replace(' ', 'x');
            // Counts visible top-level windows that sit at 0,0 and have the display's full size,
            // meaning windows that cover the whole screen.
            Func<string[]> covering = () => ServerProcess.Xdotool("search --onlyvisible --maxdepth 1 --name \"\"")
                .Split('\n').Where(w => w != "" && ServerProcess.Xdotool("getwindowgeometry " + w).Contains("Position: 0,0") && ServerProcess.Xdotool("getwindowgeometry " + w).Contains(size)).ToArray();
            // Taken before the server starts, so full-screen windows already open are not counted
            // as the black screen.
            var before = covering().Length;
            using (var server = new ServerProcess())
            {
                Assert.Equal(0, ServerTests.Status(server.Send(Commands.ComputerBlackScreen)));
                // The black screen must add exactly one covering window.
                ServerProcess.WaitFor(() => covering().Length == before + 1, 30);

                var half = size.Split('x').Select(n => int.Parse(n) / 2).ToArray();
                // Moves the pointer to the middle of the screen, then presses Escape; the covering
                // window must close and the count return to its starting value.
                ServerProcess.Xdotool($"mousemove {half[0]} {half[1]} key Escape");
                ServerProcess.WaitFor(() => covering().Length == before, 10);
            }
        }

        [Fact]
        public void SystemVolumeIsSetAndReadBack()
        {
            // "listener" may read and use media controls, but the test expects it to be refused
            // the system volume.
            var home = ServerProcess.HomeWithClients(("listener", new JObject { ["Read"] = true, ["MediaControls"] = true }));
            MediaMonkeyProcess.WithServer(server =>
            {
                // The default client sets 37, and "sv" in the status must read the same level back
                // from the endpoint.
                Assert.Equal(0, ServerTests.Status(server.Send(Commands.SystemVolume, 37)));
                Assert.Equal(37, server.Send(Commands.GetStatus)["ns"].Value<int>("sv"));

                // The endpoint refuses levels above 100; the reply carries the error.
                var tooLoud = server.Send(Commands.SystemVolume, 150);
                // Status Failure with the message in "e" is what a refused level produces.
                Assert.Equal((int)NetworkStatus.Failure, ServerTests.Status(tooLoud));
                Assert.NotNull(tooLoud["e"]);

                server.ClientId = "listener";
                // A refused listener leaves the level at 37.
                Assert.Equal((int)NetworkStatus.InvalidElevation, ServerTests.Status(server.Send(Commands.SystemVolume, 80)));
                Assert.Equal(37, server.Send(Commands.GetStatus)["ns"].Value<int>("sv"));
            }, home: home);
        }

        [Fact]
        public void MutedSystemVolumeReadsZero()
        {
            // The enumerator returns one static endpoint shared by the whole process, so this Mute
            // is the one VolumeOperations reads.
            var endpoint = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
            try
            {
                endpoint.Mute = true;
                // A muted endpoint reads as volume 0, whatever its level.
                Assert.Equal(0, new VolumeOperations(null).SystemVolume);
            }
            finally
            {
                // Unmutes even if the assertion fails, since later tests in this process share the
                // same endpoint.
                endpoint.Mute = false;
            }
        }

        [Fact]
        public void SleepTimerShutsDownWhenThePlayerCantPause()
        {
            // A fresh temporary directory serves both as the config home and as the place of this
            // test's log.
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmr-" + Guid.NewGuid().ToString("N"))).FullName;
            var log = Path.Combine(home, "win32.log");
            // The three variables are saved first so the finally can put them back for later tests
            // in this process.
            var saved = new[] { "XDG_CONFIG_HOME", "PATH", "WIN32_STUB_LOG" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            // The ServerProcess.Win32 directory goes first on PATH, so the shutdown.exe found
            // first is the one in that directory.
            Environment.SetEnvironmentVariable("PATH", ServerProcess.Win32 + ":" + saved["PATH"]);
            Environment.SetEnvironmentVariable("WIN32_STUB_LOG", log);
            try
            {
                // Only one MMRS is constructed per process; this reuses one an earlier test made.
                if (MMRS.Instance == null) new MMRS();
                // Runs the timer's action directly, with no player connected in this process; the
                // shutdown must still be made.
                new SleepTimer { Command = Commands.ComputerShutDown }.PerformAction().Wait();
                ServerProcess.WaitFor(() => File.Exists(log), 10);
                // Shutdown must be the only call logged.
                Assert.Equal(new[] { "shutdown.exe /s /t 0" }, File.ReadAllLines(log));
            }
            finally
            {
                foreach (var v in saved) Environment.SetEnvironmentVariable(v.Key, v.Value);
            }
        }

        [Fact]
        public void SleepTimerRunsItsCommandAtTheTime()
        {
            // "timer" may read the status and set the sleep timer.
            var home = ServerProcess.HomeWithClients(("timer", new JObject { ["Read"] = true, ["SetSleepTimer"] = true }));
            MediaMonkeyProcess.WithServer(server =>
            {
                // Builds a SetSleepTimer request as "timer", with the hour, minute and command to
                // run inside "j".
                Func<int, int, Commands, JObject> set = (hour, minute, command) => server.Request(new JObject
                {
                    ["c"] = (int)Commands.SetSleepTimer, ["id"] = "timer",
                    ["j"] = new JObject { ["hour"] = hour, ["minute"] = minute, ["command"] = (int)command }
                });
                Func<JObject> status = () => (JObject)server.Send(Commands.GetStatus)["ns"];

                // The default client lacks SetSleepTimer.
                Assert.Equal((int)NetworkStatus.InvalidElevation, ServerTests.Status(server.Send(Commands.SetSleepTimer)));
                // Plays playlist 1 so the player is playing (p = 1) when the timer later fires.
                server.Request(new JObject { ["c"] = (int)Commands.PlayLibraryNode, ["a"] = new JArray("2", "1"), ["j"] = new JObject() });
                Assert.Equal(1, status().Value<int>("p"));

                // A minute already past today is taken as tomorrow: the timer stays set.
                var now = DateTime.Now;
                Assert.Equal(0, ServerTests.Status(set(now.Hour, now.Minute - 1, Commands.ComputerLock)));
                // The reply's "t" is the set time as HH:mm, here one minute before now.
                Assert.Equal(now.AddMinutes(-1).ToString("HH:mm"), status()["st"].Value<string>("t"));
                Assert.Equal((int)Commands.ComputerLock, status()["st"].Value<int>("c"));

                // A "cancel" request clears the timer, and "st" leaves the status.
                server.Request(new JObject { ["c"] = (int)Commands.SetSleepTimer, ["id"] = "timer", ["j"] = new JObject { ["cancel"] = true } });
                Assert.Null(status()["st"]);

                // Near the end of a minute, waits into the next one, so the minute cannot turn
                // over between reading the clock below and the server receiving the timer.
                if (DateTime.Now.Second >= 55)
                    Thread.Sleep(6000);
                now = DateTime.Now;
                set(now.Hour, now.Minute + 1, Commands.ComputerSleep);
                Assert.Equal((int)Commands.ComputerSleep, status()["st"].Value<int>("c"));

                // Sleep pauses the player, then suspends the computer.
                ServerProcess.WaitFor(() => Log(server).Contains("SetSuspendState(0, 0, 0)"), 70);
                var after = status();
                // After firing, the timer is gone from the status and "p" no longer shows
                // playback.
                Assert.Null(after["st"]);
                Assert.Null(after["p"]);
                // The suspend is the only Windows call the whole test caused.
                Assert.Equal(new[] { "SetSuspendState(0, 0, 0)" }, Log(server));
            }, home: home);
        }
    }
}

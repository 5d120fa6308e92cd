/*
 * Starts the server and checks its answers over TCP, UDP, files and logs: identity and connection
 * string, stored clients and their permissions, refusals, old or malformed clients, the search for
 * MediaMonkey, auto-detection datagrams, the update check and launch, and logging. Every test
 * creates a ServerProcess in a using block, so the server is disposed before any step that reads
 * files it left behind. Tests that need known clients first build a home folder with
 * ServerProcess.HomeWithClients and pass it in. Status, ReadShared, Count and Datagram are small
 * helpers the tests share.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Network;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The server's own jobs, with MediaMonkey not running, through the real start program.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// Status code of a reply, kept in its "s" field; tests compare it with NetworkStatus
        /// values, or with 0 for an accepted request.
        /// </summary>
        internal static int Status(JObject reply) => reply.Value<int>("s");

        [Fact]
        public void IdentifiesItself()
        {
            using (var server = new ServerProcess())
            {
                // The unique id is taken from the settings.json the server wrote into its data
                // folder, so the replies are checked against what it stored.
                var uid = JObject.Parse(File.ReadAllText(Path.Combine(server.DataFolder, "settings.json"))).Value<string>("UniqueId");
                Assert.Equal("100", server.Send(Commands.GetVersion).Value<string>("d"));

                var info = (JObject)server.Send(Commands.GetServerInfo)["d"];
                Assert.Equal(uid, info.Value<string>("uid"));
                Assert.Equal("127.0.0.1", info.Value<string>("ip"));
                Assert.Equal(Environment.MachineName, info.Value<string>("cn"));
                Assert.EndsWith(" permissions", info.Value<string>("security"));

                // The connection string is '?'-separated: index 0 must be the listening port and
                // index 4 the unique id; AnswersAutoDetection uses the fields between them.
                var connection = server.Send(Commands.GetConnectionString).Value<string>("d").Split('?');
                Assert.Equal(server.Port.ToString(), connection[0]);
                Assert.Equal(uid, connection[4]);
                Assert.Equal("", server.Send(Commands.GetMacAddress).Value<string>("d"));

                // The connections of clients that leave are closed, not kept waiting (CLOSE_WAIT, "08").
                for (var i = 0; i < 3; i++)
                    using (var tcp = new TcpClient("127.0.0.1", server.Port))
                        Assert.Contains("\"d\":\"100\"", ServerProcess.Exchange(tcp.GetStream(), "{\"c\":15,\"cv\":100}"));
                // Each row of /proc/net/tcp splits into fields, with field 1 the local address as
                // hex IP:port and field 3 the hex state; the wait ends once no row for the
                // server's port is in state 08. X4 formatting turns port 12512 into 30E0, which is
                // matched as ':30E0'.
                ServerProcess.WaitFor(() => !File.ReadAllLines("/proc/net/tcp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Any(f => f[1].EndsWith(":" + server.Port.ToString("X4")) && f[3] == "08"), 10);
            }
        }

        [Fact]
        public void StoresClientsAndReadsThemBack()
        {
            // Both server runs below use this home folder, so the second one loads the
            // clients.json the first one left.
            var home = ServerProcess.HomeWithClients();
            using (var server = new ServerProcess(home: home))
            {
                // The request queues the question; it rides on the replies from the next one on.
                server.Request(new JObject { ["c"] = (int)Commands.GetVersion, ["id"] = "phone-1" });
                // The second request from "phone-1" carries the queued question: its "c" is
                // ClientInfo and its "scid" names the question to answer.
                var first = server.Request(new JObject { ["c"] = (int)Commands.GetVersion, ["id"] = "phone-1" });
                Assert.Equal((int)ServerCommand.ClientInfo, first.Value<int>("c"));

                // The answer sends the client's details inside "j" with the same scid; status 0
                // means the server accepted it.
                var answer = server.Request(new JObject { ["c"] = (int)Commands.AnswerServerCommand, ["id"] = "phone-1",
                    ["j"] = new JObject { ["scid"] = first["scid"], ["Uuid"] = "phone-1", ["Name"] = "Kitchen", ["Model"] = "pixel" } });
                Assert.Equal(0, Status(answer));
                // Once answered, the question is no longer attached, so later replies carry no
                // scid.
                Assert.Null(server.Request(new JObject { ["c"] = (int)Commands.GetVersion, ["id"] = "phone-1" })["scid"]);

                // The reply to this rename is not checked; only the stored result is, after the
                // server is disposed.
                server.Request(new JObject { ["c"] = (int)Commands.UpdateClientInfo, ["id"] = "phone-1",
                    ["j"] = new JObject { ["Uuid"] = "phone-1", ["Name"] = "Hall", ["Model"] = "pixel" } });
            }
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(home, "MMRemote5 Server", "clients.json")));
            var client = (JObject)saved["Clients"].Single();
            Assert.Equal("Hall", client.Value<string>("Name"));
            // The model was sent as "pixel" and is expected to be stored as "Pixel"; MediaControls
            // is expected to be granted although no permissions were sent.
            Assert.Equal("Pixel", client.Value<string>("Model"));
            Assert.True(client["Permissions"].Value<bool>("MediaControls"));

            using (var server = new ServerProcess(home: home))
            {
                // A fresh server on the same home already knows phone-1, so no question is
                // attached, and the permissions list shows media controls granted.
                var perms = server.Request(new JObject { ["c"] = (int)Commands.GetPermissions, ["id"] = "phone-1" });
                Assert.Null(perms["scid"]);
                Assert.Contains(perms["d"]["perms"], p => p.Value<string>("key") == "General media controls" && p.Value<bool>("value"));
            }
        }

        [Fact]
        public void RefusesCommandsThePermissionsLack()
        {
            var home = ServerProcess.HomeWithClients(("blocked", new JObject { ["Read"] = false }));
            using (var server = new ServerProcess(home: home))
            {
                // Send gives no client id; ComputerLock is refused with InvalidElevation and the
                // reply has no "read" field.
                var lacking = server.Send(Commands.ComputerLock);
                Assert.Equal((int)NetworkStatus.InvalidElevation, Status(lacking));
                Assert.Null(lacking["read"]);

                // The preset client whose Read is false is refused even GetConnectionString, and
                // its reply carries "read" as 0.
                var blocked = server.Request(new JObject { ["c"] = (int)Commands.GetConnectionString, ["id"] = "blocked" });
                Assert.Equal((int)NetworkStatus.InvalidElevation, Status(blocked));
                Assert.Equal(0, blocked.Value<int>("read"));
            }
        }

        [Fact]
        public void AnswersOldAndInvalidClients()
        {
            using (var server = new ServerProcess())
            {
                // SendRaw sends text that is not JSON; a "v?5?" request must get a reply starting
                // with the shown prefix, and a "v?11?" request a JSON error instead.
                Assert.StartsWith("v€10€111€", server.SendRaw("v?5?1.0"));
                var outOfDate = JObject.Parse(server.SendRaw("v?11?1.0"));
                Assert.Contains("versions are different", outOfDate.Value<string>("e"));
                // A JSON client with cv 12 is pointed to MMRemote4 and one with cv 13 is told the
                // server is too old, while cv 100 in IdentifiesItself is accepted.
                Assert.Contains("MMRemote4", server.Request(new JObject { ["c"] = (int)Commands.GetVersion, ["cv"] = 12 }).Value<string>("e"));
                Assert.Equal("Too old server. Please update it.", server.Request(new JObject { ["c"] = (int)Commands.GetVersion, ["cv"] = 13 }).Value<string>("e"));
                // JSON cut off mid-value still gets a JSON reply, with status InvalidCommand.
                Assert.Equal((int)NetworkStatus.InvalidCommand, Status(JObject.Parse(server.SendRaw("{\"c\": 15, \"cv\": "))));
            }
        }

        [Fact]
        public void SaysWhenMediaMonkeyIsNotRunningAndLooksForIt()
        {
            using (var server = new ServerProcess())
            {
                // Today's server log, named yyyy-MM-dd.txt under Logs in the data folder.
                var log = Path.Combine(server.DataFolder, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                ServerProcess.WaitFor(() => File.Exists(log) && ReadShared(log).Contains("Looking for MM"), 30);
                // Taken once the first search for MediaMonkey is logged, as the baseline for the
                // check after Play.
                var looks = Count(ReadShared(log), "Looking for MM");

                // Play fails with NoMediaMonkey, and the number of 'Looking for MM' lines must
                // then grow within the wait, so another search follows.
                Assert.Equal((int)NetworkStatus.NoMediaMonkey, Status(server.Send(Commands.Play)));
                ServerProcess.WaitFor(() => Count(ReadShared(log), "Looking for MM") > looks, 10);
            }
        }

        [Fact]
        public void AnswersAutoDetection()
        {
            // The 10000 ms receive timeout makes Datagram throw a SocketException instead of
            // blocking when no answer comes.
            using (var server = new ServerProcess())
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 10000 } })
            {
                var connection = server.Send(Commands.GetConnectionString).Value<string>("d");
                // Sending "12" to port 12512 must return exactly the connection string given over
                // TCP.
                Assert.Equal(connection, Datagram(udp, 12512, "12"));

                var parts = connection.Split('?');
                // Port 24512 gets "x?" plus field 2 up to its first '!', and must answer field 3
                // up to its first '!'. For a?b?c!d?e!f?g that means sending "x?c" and expecting
                // "e".
                Assert.Equal(parts[3].Split('!')[0], Datagram(udp, 24512, "x?" + parts[2].Split('!')[0]));
            }
        }

        [Fact]
        public void LaunchesTheUpdaterWithTheUpdateUrl()
        {
            // Increased with Interlocked on the listener thread and read by the test thread.
            var requests = 0;
            using (var http = new HttpListener())
            {
                var port = ServerProcess.FreePort();
                http.Prefixes.Add($"http://127.0.0.1:{port}/");
                http.Start();
                // Serves until the listener stops; GetContext throws once Stop is called, and the
                // empty catch lets the loop re-check IsListening and end.
                new Thread(() =>
                {
                    while (http.IsListening)
                    {
                        try
                        {
                            var ctx = http.GetContext();
                            // Increment returns the new count, so only the very first request gets
                            // the 200 answer with update information.
                            var first = Interlocked.Increment(ref requests) == 1;
                            // The second reader is the updater: it gets nothing to install.
                            ctx.Response.StatusCode = first ? 200 : 404;
                            // The offered update has simpleversion 200, no files and no processes
                            // to kill.
                            var body = Encoding.UTF8.GetBytes(first ? "<update><appname>MMRemote5 Server</appname><simpleversion>200</simpleversion><files/><kills/></update>" : "");
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                        catch (Exception) { }
                    }
                }) { IsBackground = true }.Start();

                // Presets a client "admin" with Read and ComputerFull, under whose id LaunchUpdate
                // is sent.
                var home = ServerProcess.HomeWithClients(("admin", new JObject { ["Read"] = true, ["ComputerFull"] = true }));
                var settings = new JObject { ["UpdateUrl"] = $"http://127.0.0.1:{port}/update.xml" };
                try
                {
                    using (var server = new ServerProcess(settings, home))
                    {
                        // Exactly one request must have arrived by the time the ServerProcess
                        // constructor returns, so the update check runs during start-up.
                        Assert.Equal(1, requests);
                        Assert.Contains("Update available: True", ReadShared(Path.Combine(server.DataFolder, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt")));

                        // After the launch is accepted, the updater reads the same URL, and that
                        // read is the second request waited for below.
                        Assert.Equal(0, Status(server.Request(new JObject { ["c"] = (int)Commands.LaunchUpdate, ["id"] = "admin" })));
                        // If the second request never comes, the timeout is rethrown with the
                        // updater's log, or "none" when it wrote none.
                        try { ServerProcess.WaitFor(() => requests >= 2, 60); }
                        catch (TimeoutException e)
                        {
                            var log = Path.Combine(server.DataFolder, "Updater-log.txt");
                            throw new TimeoutException(e.Message + " Updater log:\n" + (File.Exists(log) ? ReadShared(log) : "none"), e);
                        }
                    }
                }
                finally
                {
                    // Ends this test's updater only: its command line holds the listener's port.
                    System.Diagnostics.Process.Start("pkill", $"-f \"_updater.exe http://127.0.0.1:{port}/\"").WaitForExit();
                    http.Stop();
                }
            }
        }

        [Fact]
        public void LogsToTheLogFolder()
        {
            using (var server = new ServerProcess())
            {
                var logs = Path.Combine(server.DataFolder, "Logs");
                // Any file in Logs counts, as long as one contains the start-up message.
                ServerProcess.WaitFor(() => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => ReadShared(f).Contains("Starting server")), 20);
            }
        }

        /// <summary>
        /// Sends one ASCII datagram to a loopback port and returns the first datagram that comes
        /// back from any sender, decoded as ASCII.
        /// </summary>
        private static string Datagram(UdpClient udp, int port, string message)
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.ASCII.GetString(udp.Receive(ref from));
        }

        /// <summary>
        /// FileShare.ReadWrite lets a file be read while another process still holds it open for
        /// writing, such as the running server's log.
        /// </summary>
        public static string ReadShared(string file)
        {
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Counts non-overlapping occurrences by how much shorter the text gets without them: for
        /// "abab" and "ab", (4 - 0) / 2 = 2. part must not be empty, or the division is by zero.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;
    }
}

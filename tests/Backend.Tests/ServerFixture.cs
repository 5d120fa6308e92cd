/*
 * Runs the server program under Mono and the MediaMonkey executable as child processes for the
 * end-to-end tests. ServerProcess gives the server its own temporary home, writes settings.json
 * with a random port, and waits until the port accepts. It then sends newline-ended JSON over one
 * reused TCP connection and reads each reply up to <EOF>. MediaMonkeyProcess starts MediaMonkey on
 * the fixed port 9222, optionally with extra SQL on top of its sample library. WithServer starts
 * MediaMonkey before the server and waits until the server reports a connection. Only after that
 * does it run the test, and it ends both processes afterwards. The fixed port is why test
 * parallelization is turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Runs the real server program under Mono with its data folder in a temporary place, and
    /// talks to it over TCP as the phone does: one JSON request a line, a reply ending in &lt;EOF&gt;.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// The folder that holds Backend.slnx, found by walking up from the test binaries.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Put first on PATH and LD_LIBRARY_PATH of the server, so the server picks up what this
        /// folder holds.
        /// </summary>
        public static readonly string Win32 = Path.Combine(Root, "stubs", "win32");

        public string Home { get; }
        /// <summary>
        /// Where the server keeps settings.json and clients.json under its home.
        /// </summary>
        public string DataFolder => Path.Combine(Home, "MMRemote5 Server");
        public string Win32Log => Path.Combine(Home, "win32.log");
        public int Port { get; }
        /// <summary>The id that requests carry unless they name another.</summary>
        public string ClientId { get; set; } = "test-client";
        public Process Process { get; private set; }
        /// <summary>
        /// One connection reused by every request until it drops or Stop closes it.
        /// </summary>
        private TcpClient _tcp;

        public ServerProcess(JObject settings = null, string home = null)
        {
            // A given home, usually from HomeWithClients, is used as is; otherwise a fresh temp
            // folder with a GUID name is made.
            Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmr-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(DataFolder);
            var file = Path.Combine(DataFolder, "settings.json");
            // An existing settings file is kept. A new one gets a random port from 20000 to 39999.
            var all = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject { ["Port"] = 20000 + new Random().Next(20000) };
            // Passed settings override the file's values, then the merged result is written back
            // for the server to read.
            all.Merge(settings ?? new JObject());
            Port = all.Value<int>("Port");
            File.WriteAllText(file, all.ToString());
            Start();
        }

        public void Start()
        {
            var psi = new ProcessStartInfo("mono", Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MMRemote5Server.exe")));
            // HOME and XDG_CONFIG_HOME both point at Home, so the server's per-user folders,
            // including DataFolder, resolve inside it.
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Win32;
            psi.EnvironmentVariables["PATH"] = Win32 + ":" + Environment.GetEnvironmentVariable("PATH");
            // The stub library writes its log to this file.
            psi.EnvironmentVariables["WIN32_STUB_LOG"] = Win32Log;
            Process = StartListening(psi, Port);
        }

        /// <summary>Starts a process with its output drained, and waits until it listens on the port; ends it if it never does.</summary>
        public static Process StartListening(ProcessStartInfo psi, int port)
        {
            // Output is redirected and drained by empty handlers, so a full pipe cannot block the
            // child.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            var process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                // Probes with a fresh connection every 200 ms for up to 30 seconds.
                WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 30);
            }
            catch (TimeoutException)
            {
                // A process that never listens is killed before the timeout is rethrown, so it
                // does not outlive the test.
                End(process);
                throw;
            }
            return process;
        }

        public static void End(Process process)
        {
            // Kills if still running and waits up to 5 seconds for exit. An
            // InvalidOperationException from a process that has already exited or was never
            // started is ignored.
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }

        /// <summary>Sends one command of communication version 100 and returns the reply.</summary>
        public JObject Send(object command, params object[] args)
        {
            // Sends no JSON part, unlike PlayerTests.Run.
            return Request(new JObject { ["c"] = (int)command, ["a"] = new JArray(args.Select(a => a.ToString())) });
        }

        /// <summary>Sends a request, with the test client's id and version 100 unless it names others.</summary>
        public JObject Request(JObject req)
        {
            // Fields already set on the request win, which is how a test can send another version
            // or client id.
            if (req["cv"] == null) req["cv"] = 100;
            if (req["id"] == null) req["id"] = ClientId;
            return JObject.Parse(SendRaw(req.ToString(Newtonsoft.Json.Formatting.None)));
        }

        public string SendRaw(string line)
        {
            // Reconnects when there is no connection or it dropped. A reply that takes longer than
            // 70 seconds makes the read throw.
            if (_tcp == null || !_tcp.Connected) _tcp = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 70000 };
            return Exchange(_tcp.GetStream(), line);
        }

        /// <summary>Sends one line on the stream and returns the reply without its &lt;EOF&gt;.</summary>
        public static string Exchange(NetworkStream stream, string line)
        {
            // The server reads one request per line, so the newline ends it.
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            var sb = new StringBuilder();
            var buffer = new byte[65536];
            // Reads until the collected text ends with <EOF>. A read of 0 bytes means the server
            // closed the connection, and whatever arrived is returned.
            while (!sb.ToString().EndsWith("<EOF>"))
            {
                var n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0) break;
                sb.Append(Encoding.UTF8.GetString(buffer, 0, n));
            }
            // Drops the five characters of "<EOF>"; Math.Max keeps a shorter reply from giving a
            // negative length.
            return sb.ToString().Substring(0, Math.Max(0, sb.Length - 5));
        }

        public void Stop()
        {
            // The connection is closed before the process is ended.
            _tcp?.Close();
            _tcp = null;
            End(Process);
        }

        public void Dispose() => Stop();

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked before the deadline, so one that already holds returns at
            // once. Otherwise it is polled every 200 ms until the time runs out.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Condition not met in " + seconds + " s.");
                Thread.Sleep(200);
            }
        }

        /// <summary>Writes clients.json with one client per (uuid, permissions) pair.</summary>
        public static string HomeWithClients(params (string uuid, JObject permissions)[] clients)
        {
            // A fresh home with the data folder already made. The ServerProcess constructor later
            // adds settings.json beside clients.json.
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmr-" + Guid.NewGuid().ToString("N"))).FullName;
            var data = Directory.CreateDirectory(Path.Combine(home, "MMRemote5 Server")).FullName;
            // Each client uses its uuid as its name, is saved with version 100, and carries
            // exactly the permissions given.
            var list = new JArray(clients.Select(c => new JObject
            {
                ["Uuid"] = c.uuid, ["Name"] = c.uuid, ["Model"] = "Phone", ["CommunicationVersion"] = 100,
                ["LastUpdated"] = DateTime.Now, ["Permissions"] = c.permissions
            }));
            File.WriteAllText(Path.Combine(data, "clients.json"), new JObject { ["Clients"] = list }.ToString());
            return home;
        }

        /// <summary>
        /// Wraps a path in double quotes so spaces survive in a command line; quotes inside are not
        /// escaped.
        /// </summary>
        public static string Quote(string s) => "\"" + s + "\"";

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read and then released
            // for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Xdotool(string args)
        {
            // Output is read to the end before WaitForExit, so a full output pipe cannot hold the
            // process.
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static string FindRoot()
        {
            // Starts at the test binaries' folder and walks up until Backend.slnx is found.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    /// <summary>
    /// The MediaMonkey stand-in (stubs/MediaMonkey, built with the solution) on 127.0.0.1:9222,
    /// with a fresh copy of its sample library in memory, changed by the given SQL.
    /// </summary>
    public sealed class MediaMonkeyProcess : IDisposable
    {
        public static readonly string Executable = Path.Combine(ServerProcess.Root, "stubs", "MediaMonkey", "bin", "Debug", "net10.0", "MediaMonkey");
        public Process Process { get; }

        public MediaMonkeyProcess(string changes = null)
        {
            // Without changes, MediaMonkey starts with no arguments.
            var args = "";
            if (changes != null)
            {
                // With changes, the sample library's SQL plus the given SQL goes into a temp file,
                // whose path becomes the only argument.
                var seed = Path.GetTempFileName();
                File.WriteAllText(seed, File.ReadAllText(Path.Combine(Path.GetDirectoryName(Executable), "sample-library.sql")) + changes);
                args = ServerProcess.Quote(seed);
            }
            // Waits until MediaMonkey listens on 9222.
            Process = ServerProcess.StartListening(new ProcessStartInfo(Executable, args), 9222);
        }

        /// <summary>Runs the test with the stand-in and a server that is connected to it, and ends both.</summary>
        public static void WithServer(Action<ServerProcess> test, JObject settings = null, string home = null, string changes = null) =>
            WithServer((server, mm) => test(server), settings, home, changes);

        public static void WithServer(Action<ServerProcess, MediaMonkeyProcess> test, JObject settings = null, string home = null, string changes = null)
        {
            // MediaMonkey starts first so the server can reach it. The using blocks end the server
            // before MediaMonkey.
            using (var mm = new MediaMonkeyProcess(changes))
            using (var server = new ServerProcess(settings, home))
            {
                // A status code of 0 means the server is talking to MediaMonkey. Up to 60 seconds
                // are allowed for that.
                ServerProcess.WaitFor(() => server.Send(MediaMonkey_Remote_Library.Communication.Commands.GetStatus).Value<int>("s") == 0, 60);
                test(server, mm);
            }
        }

        /// <summary>
        /// Ends the MediaMonkey process the same way as the server.
        /// </summary>
        public void Dispose() => ServerProcess.End(Process);
    }
}

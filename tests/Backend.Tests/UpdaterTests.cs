/*
 * Each test gets a fresh temporary root with the updater copied into its app folder. Serve scripts
 * the answer to each request for a path, and Start launches the updater with its config and home
 * set inside the root. Asked and Log show what was fetched and logged, while Until, Window and
 * Ended poll for progress. Dispose releases held requests, kills every process whose command line
 * names the root, and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    // Runs the real AutoUpdater.exe under Mono on the X display of the environment (xvfb-run);
    // update information and files come from an HttpListener on 127.0.0.1; dialogs are answered with xdotool.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A new folder per instance; xUnit builds a new instance for each test, so tests share no
        /// files.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "updtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Started with the instance, so Until's 60-second limit covers the whole test, not each
        /// single wait.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly HttpListener _http = new HttpListener();
        /// <summary>
        /// Holds 'hang' answers until Dispose sets it, keeping their requests open.
        /// </summary>
        readonly ManualResetEvent _stop = new ManualResetEvent(false);
        readonly Dictionary<string, string[]> _pages = new Dictionary<string, string[]>(); // path -> answer per request (null = 404, "hang" = none); the last repeats
        /// <summary>
        /// Every requested path in arrival order, guarded by the lock on _pages.
        /// </summary>
        readonly List<string> _asked = new List<string>();
        readonly string _url;
        /// <summary>
        /// Process named in the kill entry of Info; only the install test sets its own.
        /// </summary>
        string _kill = "nosuchprocess";

        string App => Path.Combine(_root, "app");
        /// <summary>
        /// Where the tests look for the updater's log and restart.txt, under the XDG_CONFIG_HOME
        /// that Start sets.
        /// </summary>
        string Data => Path.Combine(_root, "cfg", "MMRemote5 Server");

        public UpdaterTests()
        {
            Directory.CreateDirectory(App);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdater.exe"), Path.Combine(App, "AutoUpdater.exe"));
            _url = "http://127.0.0.1:" + ServerProcess.FreePort() + "/";
            _http.Prefixes.Add(_url);
            _http.Start();
            // Each request goes to the thread pool, so a 'hang' answer blocks only its own
            // request; GetContext throws once Dispose closes the listener, and the catch ends the
            // loop.
            new Thread(() => { try { while (true) { var c = _http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c)); } } catch { } }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext c)
        {
            string body;
            lock (_pages)
            {
                var path = c.Request.Url.AbsolutePath;
                // n counts earlier requests for this path, taken before this one is recorded, so
                // the first gets index 0. With answers (null, info), request 0 gets 404 and
                // requests 1 and later get info.
                var n = _asked.Count(p => p == path);
                _asked.Add(path);
                body = _pages.TryGetValue(path, out var a) ? a[Math.Min(n, a.Length - 1)] : null;
            }
            if (body == "hang")
                _stop.WaitOne();
            else if (body == null)
                c.Response.StatusCode = 404;
            else
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            // Closing can fail once the client has gone away; that is ignored.
            try { c.Response.Close(); } catch { }
        }

        int Asked(string path) { lock (_pages) return _asked.Count(p => p == path); }

        void Serve(string path, params string[] answers) { lock (_pages) _pages[path] = answers; }

        /// <summary>
        /// Each file name goes into the XML as given, so names such as ../ reach the updater
        /// unchanged; files are served under _url + "files/".
        /// </summary>
        string Info(params string[] files) =>
            "<update><appname>Test App</appname><version>2.0</version><simpleversion>2</simpleversion><url>" + _url + "</url>" +
            "<filelocation>" + _url + "files/</filelocation><mainfile>NotRunning.exe</mainfile><files>" +
            string.Concat(files.Select(f => "<file>" + f + "</file>")) + "</files><kills><kill>" + _kill + "</kill></kills>" +
            "<messages><message>m</message></messages></update>";

        void Start(params string[] args)
        {
            // Not waited for; tests follow its progress through dialogs, requests and Pids.
            var psi = new ProcessStartInfo("mono", "AutoUpdater.exe " + string.Join(" ", args)) { WorkingDirectory = App, UseShellExecute = false };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_root, "cfg");
            psi.EnvironmentVariables["HOME"] = _root;
            Process.Start(psi);
        }

        // processes started from the temp app folder (AutoUpdater.exe and its copy updater/_updater.exe)
        IEnumerable<int> Pids(string under) => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
        {
            // A process that exits during the scan makes the read throw and is skipped.
            try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(under); } catch { return false; }
        }).Select(int.Parse).ToList();

        void Until(Func<bool> done, string what)
        {
            while (!done())
            {
                // Polls every 200 ms, and on timeout puts the updater's log into the message.
                if (_clock.Elapsed > TimeSpan.FromSeconds(60))
                    throw new TimeoutException("Waited in vain for " + what + "; log:\n" + Log());
                Thread.Sleep(200);
            }
        }

        string Log() => File.Exists(Path.Combine(Data, "Updater-log.txt")) ? File.ReadAllText(Path.Combine(Data, "Updater-log.txt")) : "";

        string Window(string name)
        {
            string w = null;
            // Searches visible windows whose title matches the name exactly and keeps the first
            // id; an empty result means none is shown yet.
            Until(() => (w = ServerProcess.Xdotool("search --onlyvisible --name \"^" + name + "$\"").Split('\n')[0]) != "", "window '" + name + "'");
            return w;
        }

        /// <summary>
        /// The window is looked up again on every call, so the key goes to the dialog shown at that
        /// moment.
        /// </summary>
        void Key(string window, string key) => ServerProcess.Xdotool("key --window " + Window(window) + " " + key);

        void Ended() => Until(() => !Pids(App).Any(), "the updater to end");

        public void Dispose()
        {
            // Set first so handler threads held by 'hang' are released before the listener closes.
            _stop.Set();
            // Matches the copy of sleep under the root's k folder as well as the updater.
            foreach (var pid in Pids(_root))
                try { Process.GetProcessById(pid).Kill(); } catch { }
            _http.Close();
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void Update_InstallsAllFilesBesideTheUpdater_EndsKilledProcesses_WritesRestart()
        {
            Directory.CreateDirectory(Path.Combine(_root, "k"));
            // A random name for a copy of sleep, so the kill entry can match only this process.
            _kill = "upk" + new Random().Next(100000, 999999);
            File.Copy("/bin/sleep", Path.Combine(_root, "k", _kill));
            var victim = Process.Start(Path.Combine(_root, "k", _kill), "60");
            File.WriteAllText(Path.Combine(App, "a.txt"), "old");
            Serve("/info.xml", Info("a.txt", "b.txt"));
            Serve("/files/a.txt", "new a");
            Serve("/files/b.txt", "new b");

            // The first URL is not served and gets 404; the update must still go ahead with the
            // second.
            Start(_url + "missing.xml", _url + "info.xml");

            Key("Finished", "Return");
            Ended();
            Assert.True(victim.HasExited);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(App, "b.txt")));
            Assert.True(File.Exists(Path.Combine(Data, "restart.txt")));
            Assert.True(File.Exists(Path.Combine(App, "updater", "_updater.exe")));
        }

        [Fact]
        public void NoArguments_SaysItMustBeStartedFromTheApplication()
        {
            Start();

            Key("Missing arguments", "Return");
            Ended();
            // Without arguments, nothing is fetched.
            Assert.Equal(0, Asked("/info.xml"));
        }

        [Fact]
        public void Error_RetryRunsTheUpdateAgain_CancelCloses()
        {
            Serve("/info.xml", null, Info("a.txt", "b.txt"));
            Serve("/files/a.txt", "new a");

            Start(_url + "info.xml");

            Key("Error", "Return"); // no information loaded: Retry
            // Waits for the second run to reach b.txt, which has no answer and so fails.
            Until(() => Asked("/files/b.txt") == 1, "the second run");
            Key("Error", "Escape"); // b.txt fails to download: Cancel
            Ended();
            // Two fetches of info.xml mean one retry; a.txt is not installed once b.txt fails, and
            // no restart is asked for.
            Assert.Equal(2, Asked("/info.xml"));
            Assert.False(File.Exists(Path.Combine(App, "a.txt")));
            Assert.False(File.Exists(Path.Combine(Data, "restart.txt")));
        }

        [Fact]
        public void FileNameLeadingOutsideTheApplicationFolder_IsRefused()
        {
            // The second name leads above App; /evil.txt is served, so the refusal is not caused
            // by a missing file.
            Serve("/info.xml", Info("a.txt", "../../../evil.txt"));
            Serve("/files/a.txt", "new a");
            Serve("/evil.txt", "evil");

            Start(_url + "info.xml");

            Key("Error", "Escape");
            Ended();
            Assert.Contains("Invalid file name in update information: '../../../evil.txt'", Log());
            Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
            // a.txt is not installed either, so the refused name stops the whole update.
            Assert.False(File.Exists(Path.Combine(App, "a.txt")));
        }

        [Fact]
        public void Cancel_AfterConfirmation_EndsTheUpdate()
        {
            Serve("/info.xml", Info("a.txt", "b.txt"));
            // a.txt never gets an answer, which keeps the download open while Cancel is pressed.
            Serve("/files/a.txt", "hang");

            Start(_url + "info.xml");

            Until(() => Asked("/files/a.txt") == 1, "the download");
            // Cancel is clicked with the mouse at 5,5 inside its window; the confirmation is then
            // accepted with Return.
            ServerProcess.Xdotool("mousemove --window " + Window("Cancel") + " 5 5 click 1");
            Key("Confirm", "Return");
            Ended();
            Assert.False(File.Exists(Path.Combine(App, "a.txt")));
            Assert.False(File.Exists(Path.Combine(Data, "restart.txt")));
        }
    }
}

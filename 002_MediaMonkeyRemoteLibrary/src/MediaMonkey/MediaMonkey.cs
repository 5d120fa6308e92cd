/*
 * Finds, launches and shuts down MediaMonkey processes on Windows. FindRunningMediaMonkeyProcesses
 * does the core work: it joins the process list with WMI Win32_Process rows by process id to get
 * each executable path, then matches file names against MediaMonkey and, if asked, its helper
 * processes. The running checks, path detection, Launch, Kill and HardKill all use it. Launch and
 * Kill then poll it in 100 ms steps for up to five seconds, blocking the calling thread while they
 * wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using NLog;
using Process = System.Diagnostics.Process;

namespace MediaMonkey_Remote_Library.MediaMonkey
{
    public class MediaMonkey
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set when Launch starts the process; it keeps its default value until then.
        /// </summary>
        public DateTime AttemptedLaunch { get; private set; }

        /// <summary>
        /// Each read runs a full process scan. The connectable variant leaves out processes started
        /// less than 20 seconds ago.
        /// </summary>
        public bool IsRunningNonConnectable => FindRunningMediaMonkeyProcesses(false).Any();
        public bool IsRunningAndConnectable => FindRunningMediaMonkeyProcesses(true).Any();

        public string Path
        {
            get
            {
                // A configured path is used only if its file exists; otherwise the first
                // auto-detected path is used, or null if none is found.
                bool IsValid(string p) => !string.IsNullOrEmpty(p) && File.Exists(p);

                var settingsPath = MMRS.Instance.Settings.MediaMonkeyPath;
                if (IsValid(settingsPath))
                    return settingsPath;

                return AutoDetectMediaMonkeyPaths().FirstOrDefault();
            }
        }

        /// <summary>
        /// Yields lazily: paths of running MediaMonkey processes first, then MediaMonkey
        /// 5\MediaMonkey.exe under Program Files (x86) and Program Files. A path can appear twice,
        /// for example when a running copy sits in one of those folders.
        /// </summary>
        public static IEnumerable<string> AutoDetectMediaMonkeyPaths()
        {
            bool IsValid(string p) => !string.IsNullOrEmpty(p) && File.Exists(p);
            var folders = new[]
                          {
                              Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                              Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                          };

            foreach (var p in FindRunningMediaMonkeyProcesses(false))
            {
                if (IsValid(p.Path))
                    yield return p.Path;
            }

            foreach (var folder in folders)
            {
                var p = System.IO.Path.Combine(folder, "MediaMonkey 5", "MediaMonkey.exe");
                if (IsValid(p))
                    yield return p;
            }
        }

        public async Task<bool> Launch()
        {
            // An instance that is already running counts as success, and no second one is started.
            if (IsRunningNonConnectable)
            {
                logger.Warn("MM already running.");
                return true;
            }

            var mmpath = Path;
            logger.Debug("Attempting to start mmPath='" + mmpath + "', exists='" + File.Exists(mmpath) + "', parameters='" + MMRS.Instance.Settings.MediaMonkeyParameters + "'.");

            if (!string.IsNullOrEmpty(mmpath) &&
                File.Exists(mmpath))
            {
                logger.Debug("Starting ...");
                Process.Start(mmpath, MMRS.Instance.Settings.MediaMonkeyParameters);
                AttemptedLaunch = DateTime.Now;

                // Waits up to 50 x 100 ms = 5 s for the new process to appear, then refreshes the
                // controller status. A process that appears later is reported as a failed launch.
                for (var i = 0; i < 50; i++)
                {
                    Thread.Sleep(100);
                    if (IsRunningNonConnectable)
                    {
                        await MMRS.Instance.Controller.CheckMediaMonkeyStatus();
                        return true;
                    }
                }
            }

            logger.Warn("Couldn't start MM!");
            return false;
        }

        private class MMProcess
        {
            public Process Process { get; set; }
            public string Path { get; set; }
            public string CommandLine { get; set; }
        }

        private static IEnumerable<MMProcess> FindRunningMediaMonkeyProcesses(bool forConnection, bool includeEngine=false)
        {
            var r = new List<MMProcess>();

            // Names are lowercased because matching compares lowercased file names without
            // extension, so "MediaMonkey.exe" in any letter case matches "mediamonkey".
            var names = new[]
                        {
                            "MediaMonkey"
                        }
                .Concat(includeEngine ? new[]
                                        {
                                            "MediaMonkeyEngine",
                                            "MediaMonkey64Helper",
                                            "MediaM~1"
                                        }
                            : new string[0])
                .Select(p => p.ToLower()).ToArray();

            try
            {
                using (var mosearcher = new ManagementObjectSearcher(
                    @"SELECT ProcessId, ExecutablePath, CommandLine FROM Win32_Process"))
                using (var moc = mosearcher.Get())
                {
                    // The join keeps only processes found in both lists, so one that starts or
                    // exits between the two snapshots is left out.
                    foreach (var p in Process.GetProcesses().Join(moc.Cast<ManagementObject>(),
                        p => p.Id, m => (int) (UInt32) m["ProcessId"],
                        (p, m) => new MMProcess
                                  {
                                      Process = p,
                                      Path = (string) m["ExecutablePath"],
                                      CommandLine = (string) m["CommandLine"]
                                  }
                    ))
                    {
                        // Rows with a null ExecutablePath are skipped.
                        if (p?.Path != null && names.Any(name => System.IO.Path.GetFileNameWithoutExtension(p.Path).ToLower() == name))
                        {
                            logger.Debug("Found running instance; " + p.Path);

                            if (forConnection)
                            {
                                // When an instance to connect to is wanted, a process under 20
                                // seconds old is left out, so callers wait before treating it as
                                // ready.
                                if (DateTime.Now.Subtract(p.Process.StartTime).TotalSeconds < 20)
                                {
                                    logger.Debug("Too young, waiting a little bit.");
                                    continue;
                                }
                            }

                            r.Add(p);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error getting processes.");
                try // older fallback method
                {
                    // If the WMI query fails, processes are looked up by name and their path is
                    // read from MainModule. This fallback ignores the age check; if it also fails,
                    // the error is logged and r is returned as it stands.
                    r = names.SelectMany(Process.GetProcessesByName).Select(p => new MMProcess
                                                                                {
                                                                                    Process = p,
                                                                                    Path = p.MainModule.FileName,
                                                                                })
                        .ToList();
                }
                catch (Exception ex2)
                {
                    logger.Error(ex2, "Error getting processes by fallback method.");
                }
            }

            return r;
        }

        public async Task<bool> Kill()
        {
            // A connected instance is asked to close itself; otherwise every matching process,
            // helpers included, is killed at once.
            if (MMRS.Instance.Controller.MM5Conn.IsConnected)
            {
                logger.Info("Closing MM the nice way");
                await MMRS.Instance.Controller.MM5Conn.CloseMediaMonkey();
            }
            else
            {
                HardKill();
            }

            // Polls up to 5 seconds, including helper processes; at i = 10, 20, 30 and 40
            // anything still running is force-killed, so a polite close gets a second before the
            // first forced kill.
            for (var i = 0; i < 50; i++)
            {
                Thread.Sleep(100);
                if (FindRunningMediaMonkeyProcesses(false, true).ToArray().Length < 1)
                {
                    logger.Info("Completely closed.");
                    return true;
                }
                else if (i % 10 == 0 && i > 0)
                {
                    HardKill();
                }
            }

            logger.Info("Failed to kill MM.");
            return false;
        }

        private void HardKill()
        {
            logger.Info("Killing all MM processes.");
            // Uses the wider name list, so helper processes are killed along with the main
            // program.
            foreach (var p in FindRunningMediaMonkeyProcesses(false, true))
            {
                logger.Info("Killing: " + p.Path);
                try
                {
                    p.Process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It exited after it was found.
                }
            }
        }
    }
}

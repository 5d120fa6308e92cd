/*
 * Runs the whole update from one form. When the running executable is AutoUpdater.exe, the form
 * copies itself into an "updater" subfolder, starts that copy with the same arguments and exits,
 * so the original file is no longer in use. In the copy, a worker thread tries each argument as an
 * update XML URL and kills the listed processes. It then downloads the listed files into
 * "updater/files", moves them into the folder above the copy (the original AutoUpdater.exe
 * folder), writes restart.txt and closes the form. Progress updates from the worker are marshalled
 * to the UI thread through Invoke. Every step is appended to a log file under roaming application
 * data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using MediaMonkey_Remote_Library.Communication.Network;

namespace AutoUpdater
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Written by the worker thread and read by the UI-side status methods.
        /// </summary>
        private Update _update;
        private Thread _thread;

        #region Directories
        private string UpdateDir
        {
            get { return Path.Combine(Application.StartupPath, "files"); }
        }

        private string WorkDir
        {
            get { return Path.Combine(Application.StartupPath, "updater"); }
        }

        #endregion

        public frmMain(string[] args)
        {
            InitializeComponent();

            // The copy is named _updater.exe, so this test is true only for the original file,
            // which prevents relaunching forever.
            var srt = Application.ExecutablePath.EndsWith("AutoUpdater.exe");
            Log("Starting from " + Application.ExecutablePath + " (needs restart: " + srt + ")");

            if (srt)
            {
                Log("Original file");
                ResetDir(WorkDir);

                // Overwrites any earlier copy, so a stale _updater.exe is replaced.
                File.Copy(Path.Combine(Application.StartupPath, "AutoUpdater.exe"), Path.Combine(WorkDir, "_updater.exe"), true);

                Log("Copied files");

                // The arguments are joined with spaces and passed on to the copy, which gets them
                // back as its own args.
                Process.Start(Path.Combine(WorkDir, "_updater.exe"), string.Join(" ", args));

                Log("Started new copy of _updater.");
                Log("Exiting this one.");

                // Exits the process from inside the constructor, so the original never shows its
                // form.
                Environment.Exit(0);
            }

            Log("Running standalone version.");

            // At least one update URL is needed, because RunUpdater only loops over these
            // arguments.
            if (!args.Any() || args[0] == null)
            {
                Log("Invalid arguments.");
                MessageBox.Show(
                    "This application should only be started from within the application you want to update.",
                    "Missing arguments", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Environment.Exit(0);
            }

            //start the update on a new thread so that we can show dialogs
            _thread = new Thread(() => RunUpdater(args));
            _thread.Start();

            Log("Started update thread.");
        }

        /// <summary>
        /// Only the previous _updater.exe in WorkDir is removed, and a deletion failure is ignored.
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        private void ResetDir(string dir)
        {
            Log("Resetting directory");

            if (Directory.Exists(dir))
            {
                try
                {
                    File.Delete(Path.Combine(WorkDir, "_updater.exe"));
                }
                catch (Exception) { }
            }

            Directory.CreateDirectory(dir);

            Log("Removed files and created directory.");
        }

        /// <summary>
        /// Deletes the files at the top level of dir and leaves subfolders alone. A file that
        /// cannot be deleted is logged and skipped, so cleaning never aborts the update.
        /// </summary>
        private void CleanDir(string dir)
        {
            Log("Resetting directory");

            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*.*"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Log("Failed to delete file '" + file + "': " + ex.Message);
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(dir);
            }

            Log("Removed files and created directory.");
        }

        private void RunUpdater(params string[] urls)
        {
            Log("Running ...");
            Log("Arguments: " + string.Join("; ", urls));

            try
            {
                CleanDir(UpdateDir);

                // Reset so that a retry does not reuse the result of an earlier attempt.
                _update = null;

                foreach (var url in urls)
                {
                    try
                    {
                        Log("Trying " + url);
                        _update = new Update(url);
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message);
                        _update = null;
                    }

                    // Stops at the first URL whose XML downloaded and parsed, so later URLs serve
                    // as fallbacks.
                    if (_update != null && _update.Loaded)
                        break;
                }

                // Any exception thrown here or below is caught by the outer catch and shown to the
                // user with a Retry option.
                if (!_update.Loaded)
                {
                    Log("Not loaded");
                    throw new Exception("Couldn't download update information.");
                }

                //modify the form
                SetProgressBarStatus();
                SetText("Updating " + _update.AppName);
                SetTitle("Downloading new version: " + _update.Version);

                Log("Killing");
                //kill the app
                foreach (var s in _update.Kills)
                {
                    // Names are matched the way GetProcessesByName does it, which is without the
                    // ".exe" extension.
                    foreach (var p in Process.GetProcessesByName(s))
                    {
                        p.Kill();
                    }
                }

                Log("Downloading");
                //download the files
                var wc = new WebClient();
                var current = 0;
                foreach (var file in _update.Files)
                {
                    SetDownloadStatus(++current);
                    // Throws if a listed name would resolve outside UpdateDir, which ends the run
                    // before any file is written there.
                    var target = CombineWithin(UpdateDir, file);
                    // The source URL is built by plain concatenation, so FileLocation must end
                    // with a separator. For example, a FileLocation ending in "/" and the file
                    // "lib/a.dll" give ".../lib/a.dll".
                    Log("Downloading: '" + _update.FileLocation + file + "' to '" + target +
                        "' (file: '" + file + "')");
                    wc.DownloadFile(_update.FileLocation + file, target);
                }

                SetTitle("Installing new version: " + _update.Version);

                current = 0;
                Log("Installing");
                //move the files
                foreach (var file in _update.Files)
                {
                    SetInstallStatus(++current);

                    var dest = GetDestionationPath(file);
                    // Slightly safer to kill any existing file with an API call than to call File.Exists and risk a race condition.
                    File.Delete(dest);
                    // All downloads finish before the first move, so a failed download leaves the
                    // installed files untouched.
                    File.Move(CombineWithin(UpdateDir, file), dest);
                }

                try
                {
                    Log("Writing restart.txt");
                    // A failure here is only logged, because the files are already installed.
                    File.WriteAllText(Path.Combine(SettingsPath, "restart.txt"), DateTime.Now.ToString());
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }

                // Hide must run on the UI thread, so the call is marshalled from the worker.
                Invoke(new MethodInvoker (Hide));
                Thread.Sleep(1000);

                Log("Done");

                // MainFile "App.exe" is looked up as process "App". The finish message appears
                // only if that process is not already running.
                if (!Process.GetProcessesByName(_update.MainFile.Replace(".exe", "")).Any())
                {
                    MessageBox.Show("Version " + _update.Version + " of " + _update.AppName +
                                    " was successfully downloaded and installed." + Environment.NewLine +
                                    Environment.NewLine +
                                    "If it doesn't automatically start, go to the start menu to launch the new version.",
                                    "Finished", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                //clean up
                try
                {
                    Directory.Delete(UpdateDir, true);
                }
                catch (Exception)
                { }
            }
            catch (Exception ex)
            {
                Log(ex.GetType() + "; " + ex.Message);

                // Falls back to generic wording when no update description was obtained or it
                // lacks a url element.
                var url = _update == null || string.IsNullOrEmpty(_update.Url)
                              ? "the application's home page"
                              : _update.Url;
                if (MessageBox.Show("There was an error updating. Please go to " + url + " to update manually. Error message: " + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "Press 'Retry' if you want to try again, otherwise press 'Cancel'.",
                                    "Error",
                                    MessageBoxButtons.RetryCancel,
                                    MessageBoxIcon.Error) == DialogResult.Retry)
                {
                    // A retry runs the whole update again in a nested call, and that call ends
                    // with its own Done. The return prevents Done from running a second time.
                    RunUpdater(urls);
                    return;
                }
            }

            Done();
        }

        private string GetDestionationPath(string file)
        {
            // The copy runs from WorkDir, so the parent of StartupPath is the folder that holds
            // the original AutoUpdater.exe.
            return CombineWithin(Directory.GetParent(Application.StartupPath).FullName, file);
        }

        private static string CombineWithin(string baseDir, string file)
        {
            // The root ends in exactly one separator, so a sibling such as "C:\app2" cannot pass
            // the prefix test for "C:\app".
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, file));
            // After normalisation, "..\x.dll" under "C:\app\" becomes "C:\x.dll", which fails this
            // case-insensitive test and throws.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid file name in update information: '" + file + "'");
            return full;
        }

        #region Form SetXxx

        /// <summary>
        /// Closing the form ends Application.Run in Main, which lets the process finish.
        /// </summary>
        private void Done()
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(Done));
                return;
            }

            Log("Closing");
            Close();
        }

        private void SetDownloadStatus(int current)
        {
            // Invoke blocks the worker until the UI thread has run the nested call, so updates
            // arrive in order.
            if (lblStatus.InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate
                {
                    SetDownloadStatus(current);
                }));
            }
            else
            {
                // current runs from 1 to the file count, which stays within the Maximum set by
                // SetProgressBarStatus.
                prgStatus.Value = current;
                lblStatus.Text = string.Format("Downloading file {0} of {1}", current, _update.Files.Count());
            }
        }

        private void SetProgressBarStatus()
        {
            if (lblStatus.InvokeRequired)
                Invoke(new MethodInvoker(SetProgressBarStatus));
            else
            {
                // Switches from the Marquee animation shown while loading to a bar that counts
                // files.
                prgStatus.Style = ProgressBarStyle.Continuous;
                prgStatus.Value = 0;
                prgStatus.Maximum = _update.Files.Count();
            }
        }

        private void SetInstallStatus(int current)
        {
            if (lblStatus.InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate
                {
                    SetInstallStatus(current);
                }));
            }
            else
            {
                // The install loop restarts its counter at 1, so the bar fills a second time from
                // the start.
                prgStatus.Value = current;
                lblStatus.Text = string.Format("Installing file {0} of {1}", current, _update.Files.Count());
            }
        }

        private void SetTitle(string text)
        {
            if (lblStatus.InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate
                {
                    SetTitle(text);
                }));
            }
            else
            {
                lblTitle.Text = text;
            }
        }

        private void SetText(string text)
        {
            if (lblStatus.InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate
                {
                    SetText(text);
                }));
            }
            else
            {
                // Sets the window caption, while SetTitle changes the label inside the form.
                Text = text;
            }
        }

        #endregion
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to cancel the update process?", "Confirm",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The process exits right after the abort, whatever step the worker is in, so
                // files may be only partly downloaded or moved.
                _thread.Abort();
                Environment.Exit(0);
            }
        }

        #region Logging

        /// <summary>
        /// Writes lines such as "[14:03:22]: Updater - Running ...". All errors are swallowed, so
        /// logging can never interrupt an update.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                var str = string.Format("[{0}]: {1} - {2}", DateTime.Now.ToString("HH:mm:ss"), "Updater", message);
                File.AppendAllLines(Logfile, new[] { str });
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Creates the settings folder on first access, so AppendAllLines always has a folder to
        /// write into.
        /// </summary>
        private static string Logfile
        {
            get
            {
                if (!Directory.Exists(SettingsPath))
                    Directory.CreateDirectory(SettingsPath);
                return Path.Combine(SettingsPath, "Updater-log.txt");
            }
        }

        private static string SettingsPath
        {
            get
            {
                // The same folder receives restart.txt from RunUpdater.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MMRemote5 Server");
            }
        }
        #endregion

    }
}

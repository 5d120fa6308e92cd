/*
 * Static wrappers that put the computer to sleep or hibernation, lock it, switch the monitor or
 * screen saver, shut down or restart, or black out the screen. Most are a single Win32 call or a
 * shutdown.exe launch whose result is discarded; BlackScreen instead starts its own UI thread and
 * returns at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NLog;

namespace MediaMonkey_Remote_Library.Windows
{
    /// <summary>
    /// Power and screen actions of the computer menu and the sleep timer.
    /// </summary>
    public static class Power
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Messages sent to this handle go to every top-level window, and SendMessage returns only
        /// after they have been handled.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private const int SC_SCREENSAVE = 0xF140;

        [DllImport("user32.dll")]
        private static extern bool LockWorkStation();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("powrprof.dll")]
        private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        public static void Hibernate() => SetSuspendState(true, false, false);

        public static void Sleep() => SetSuspendState(false, false, false);

        public static void Lock() => LockWorkStation();

        /// <summary>
        /// With SC_MONITORPOWER, lParam 2 turns the monitor off and -1 turns it back on.
        /// </summary>
        public static void ScreenOff() => SendMessage(HWND_BROADCAST, WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(2));

        public static void ScreenOn() => SendMessage(HWND_BROADCAST, WM_SYSCOMMAND, new IntPtr(SC_MONITORPOWER), new IntPtr(-1));

        public static void ScreenSaver() => SendMessage(HWND_BROADCAST, WM_SYSCOMMAND, new IntPtr(SC_SCREENSAVE), IntPtr.Zero);

        /// <summary>
        /// /t 0 removes the shutdown delay.
        /// </summary>
        public static void Shutdown() => Process.Start("shutdown.exe", "/s /t 0");

        public static void Restart() => Process.Start("shutdown.exe", "/r /t 0");

        /// <summary>
        /// Covers the screen with a black window until it is clicked or a key is pressed.
        /// </summary>
        public static void BlackScreen()
        {
            // The window needs a message loop of its own; running it on a new thread lets the
            // caller return at once while Application.Run blocks here until the window closes.
            var thread = new Thread(() =>
            {
                try
                {
                    // Sized to the primary screen only, so other monitors stay visible.
                    var form = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.Manual,
                        Bounds = Screen.PrimaryScreen.Bounds,
                        BackColor = Color.Black,
                        TopMost = true,
                        ShowInTaskbar = false,
                        KeyPreview = true
                    };
                    form.Click += (s, e) => form.Close();
                    form.KeyDown += (s, e) => form.Close();
                    Application.Run(form);
                    // Under Mono the closed window leaves the X display only once messages are pumped again.
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Black screen failed.");
                }
            });
            // Windows Forms needs a single-threaded apartment on its UI thread; as a background
            // thread it does not keep the process running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}

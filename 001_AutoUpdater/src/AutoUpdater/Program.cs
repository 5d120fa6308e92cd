/*
 * Starts the updater by enabling visual styles and running the main form with the command-line
 * arguments, ignoring an ObjectDisposedException that escapes the message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdater
{
    public static class Program
    {
        public static readonly Mutex Mutex = new Mutex(true, "{8D4B3821-F269-4ADB-9115-3109858ECA43}");
        
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new frmMain(args));
            }
            catch (ObjectDisposedException)
            {
                //ignore
            }
        }
    }
}

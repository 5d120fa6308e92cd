using System.Threading;
using MediaMonkey_Remote_Library;
using MediaMonkey_Remote_Library.Communication.Server;
using MediaMonkey_Remote_Library.Helpers;
using NLog;

namespace MMRemote5Server
{
    /// <summary>
    /// Starts the server: logging, the root object, the auto-detect and TCP servers, one look for
    /// MediaMonkey; then runs until stopped.
    /// </summary>
    public static class Program
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            LogHelper.Init();
            logger.Info("Starting server " + MMRS.Version);
            var mmrs = new MMRS();
            var servers = new ServerHandler();
            servers.StartListenServers();
            logger.Info("TCP server: " + servers.TcpStatus + " on port " + mmrs.Settings.Port);
            mmrs.Controller.LookForMediaMonkey().Wait();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Builds the server's shared state once at startup and publishes it through the static Instance,
 * which LibraryNode.ArtPath and MiniLyrics read to reach the controller. The constructor loads
 * settings and clients from disk, makes every change to the client list save itself, and lets an
 * update request from the controller start the external updater. When an update address is set, it
 * asks once whether an update exists and keeps the answer. Server commands go out through the
 * translator tagged with a fresh ID, and a client's answer goes back to the translator with that
 * ID so the waiting callback can be found.
 */
using System;
using System.Diagnostics;
using System.IO;
using AutoUpdater;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Communication.Translators;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.Settings;
using NLog;

namespace MediaMonkey_Remote_Library
{
    /// <summary>
    /// The server's root object: settings, clients, the player controller and the translator.
    /// </summary>
    public class MMRS
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reassigned by every constructor call, so it holds the most recently built object.
        /// </summary>
        public static MMRS Instance { get; private set; }
        public static string Version => typeof(MMRS).Assembly.GetName().Version.ToString();

        public Config Settings { get; }
        public RemoteClientHandler Clients { get; }
        public Controller Controller { get; }
        public RequestTranslator Translator { get; }
        public ServerStats Stats { get; } = new ServerStats();
        public bool UpdateAvailable { get; }

        public MMRS()
        {
            // Instance is set first and Clients stays null while loading, as the permission
            // setters save through MMRS.Instance.Clients.
            Instance = this;
            Settings = Config.Load();
            Clients = RemoteClientHandler.Load();
            Clients.ClientsModified += c => c.Save();
            Controller = new Controller();
            Controller.LaunchUpdateRequested += c => LaunchUpdate();
            Translator = new RequestTranslator(Controller);

            if (!string.IsNullOrEmpty(Settings.UpdateUrl))
            {
                // The check hands back a plain bool, so construction waits until it has finished.
                UpdateAvailable = new Update(Settings.UpdateUrl).UpdateAvailable(111);
                logger.Info("Update available: " + UpdateAvailable);
            }
        }

        public void SendServerCommand(ServerCommand command, Action<NetworkRequest> callback)
        {
            Translator.SendServerCommand(new ServerCommandHandler { ID = Guid.NewGuid().ToString("N"), Command = command, Callback = callback });
        }

        public void ServerCommandAnswered(string scid, NetworkRequest req)
        {
            Translator.ServerCommandAnswered(scid, req);
        }

        private void LaunchUpdate()
        {
            var updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdater.exe");
            logger.Info("Starting the updater: " + updater);
            Process.Start(updater, Settings.UpdateUrl);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey5;
using NLog;

namespace MediaMonkey_Remote_Library.MediaMonkey
{
    public class Controller
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private MediaMonkeyStatus _mediaMonkeyStatus;

        public Controller()
        {
            logger.Debug("Volume");

            // An exception thrown while setting up volume is recorded in ConstructorExceptions
            // instead of aborting construction; Volume then stays null.
            try
            {
                Volume = new VolumeOperations(this);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to initialize volume controller.");
                ConstructorExceptions.Add(ex);
            }

            Library = new Library.Library(this);
            ArtBuffer = new ArtBuffer(this);
        }

        public event Action<Controller> LaunchUpdateRequested;

        public MediaMonkeyStatus MediaMonkeyStatus
        {
            get => _mediaMonkeyStatus;
            set
            {
                if (_mediaMonkeyStatus == value) return;
                _mediaMonkeyStatus = value;
                OnMediaMonkeyStatusChanged();
            }
        }

        public Library.Library Library { get; private set; }

        public List<Exception> ConstructorExceptions { get; set; } = new List<Exception>();

        public VolumeOperations Volume { get; private set; }
        public ArtBuffer ArtBuffer { get; private set; }
        public MM5Player Player5 => MM5Conn?.Player;
        public MM5CurrentlyPlaying CurrentlyPlaying => MM5Conn?.CurrentlyPlaying;

        public MM5Database Database => MM5Conn?.Database;

        public int MediaMonkeyVolume
        {
            // Player volume is a 0 to 1 fraction scaled to a whole percent and truncated, so 0.457
            // reads as 45; a disconnected player reads as 0.
            get => !MM5Conn.IsConnected ? 0 : ((int) ((Player5?.Volume ?? 0.0) * 100d));
            // The returned task is not awaited, so the setter returns before the player applies
            // the value and its errors are not seen here; 45 is sent as 0.45.
            set => Player5.SetVolumeAsync(value / 100.0);
        }

        public MediaMonkey MediaMonkey { get; private set; } = new MediaMonkey();
        public SleepTimer SleepTimer { get; private set; } = new SleepTimer();

        public MediaMonkeyChromeConnection MM5Conn { get; set; } = new MediaMonkeyChromeConnection("127.0.0.1", 9222);

        public virtual void OnLaunchUpdateRequested()
        {
            LaunchUpdateRequested?.Invoke(this);
        }

        public event Action<Controller> MediaMonkeyStatusChanged;

        protected virtual void OnMediaMonkeyStatusChanged()
        {
            MediaMonkeyStatusChanged?.Invoke(this);
        }

        public void InvalidateBufferedAlbumArt()
        {
            ArtBuffer?.Invalidate();
        }

        public async Task CheckMediaMonkeyStatus(bool isConnected = false)
        {
            if (!MediaMonkey.IsRunningNonConnectable)
            {
                MediaMonkeyStatus = MediaMonkeyStatus.NotRunning;
                return;
            }

            try
            {
                // A caller that has already confirmed the connection passes true and skips a
                // second check.
                isConnected = isConnected || await MM5Conn.CheckConnection();

                MediaMonkeyStatus = isConnected ? MediaMonkeyStatus.RunningAndConnected : MediaMonkeyStatus.RunningButUnconnectable;
            }
            catch (Exception ex)
            {
                // On an error the status keeps its previous value.
                logger.Error(ex, "Failed to check MM status");
            }
        }

        public async Task LookForMediaMonkey()
        {
            logger.Debug("Looking for MM");
            if (!MediaMonkey.IsRunningNonConnectable)
            {
                logger.Warn("MediaMonkey is not running.");
                CurrentlyPlaying?.InvalidatePlaylist();
                await CheckMediaMonkeyStatus();
                return;
            }

            logger.Debug("MediaMonkey is running, attempting to connect.");

            // The existing connection is tried first and is replaced with a fresh one only if its
            // check fails.
            await MM5Conn.OpenSessionAsync();

            if (await MM5Conn.CheckConnection())
            {
                await CheckMediaMonkeyStatus(true);
                return;
            }

            try
            {
                logger.Debug("Reconnecting to MM ...");
                // Replacing MM5Conn also changes what Player5, CurrentlyPlaying and Database
                // return.
                MM5Conn = new MediaMonkeyChromeConnection("127.0.0.1", 9222);
                await MM5Conn.OpenSessionAsync();

                if (!await MM5Conn.CheckConnection())
                    throw new TimeoutException("MM Connection failed!");

                logger.Info("Connected to MediaMonkey version " + await MM5Conn.GetVersion());
            }
            catch (Exception ex)
            {
                // Connection errors are only logged; the status check below still runs and records
                // the resulting state.
                logger.Error(ex, "Failed to connect to MM");
            }

            await CheckMediaMonkeyStatus();

            if (MediaMonkeyStatus != MediaMonkeyStatus.RunningAndConnected)
                logger.Warn("Still not connected to MM!");
        }
    }
}

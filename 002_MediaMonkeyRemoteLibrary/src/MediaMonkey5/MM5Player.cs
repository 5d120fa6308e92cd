/*
 * Mirrors MediaMonkey's player state and sends player commands. RefreshAsync fetches the status
 * JSON, or takes JSON already delivered by a listener event, and lets Json.NET copy matching
 * properties onto this object. The command methods send assignments or method calls on app.player
 * and do not change the local properties. Those properties therefore hold the last refreshed
 * values until the next refresh.
 */
using MediaMonkey_Remote_Library.MediaMonkey5;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public class MM5Player
    {
        private readonly MediaMonkeyChromeConnection _conn;
        public bool IsPlaying { get; set; }
        public bool IsPaused { get; set; }
        public bool IsRepeatingPlaylist { get; set; }
        public bool IsRepeatingOne { get; set; }
        public bool IsShuffling { get; set; }
        public double Volume { get; set; }
        public double Panning { get; set; }
        public bool IsMuted { get; set; }
        public bool IsAutoDj { get; set; }
        public bool StopAfterCurrent { get; set; }
        public int TrackLengthMs { get; set; }
        public int TrackPositionMs { get; set; }
        /// <summary>
        /// Gives a ratio that lies between 0 and 1 while the position is within the track. Example:
        /// 30000 ms of 120000 ms gives 0.25. A zero or negative length gives 0 instead of dividing
        /// by it.
        /// </summary>
        public double PlaybackProgress { get => TrackLengthMs <= 0 ? 0 : (TrackPositionMs / (double)TrackLengthMs); }

        public MM5Player(MediaMonkeyChromeConnection conn)
        {
            _conn = conn;
        }

        public async Task RefreshAsync(string res = null)
        {
            res = res ?? await _conn.Get<string>("mmrHelper.player.getStatus()").ConfigureAwait(false);
            // PopulateObject assigns only the properties present in the JSON, so any others keep
            // their previous values.
            Newtonsoft.Json.JsonConvert.PopulateObject(res, this);
        }

        public async Task PausePlaybackAsync() => await _conn.SendCommandAsync("app.player.pauseAsync()");
        public async Task PreviousTrackAsync() => await _conn.SendCommandAsync("app.player.prevAsync()");
        public async Task NextTrackAsync() => await _conn.SendCommandAsync("app.player.nextAsync()");
        public async Task SetMuteAsync(bool value) => await _conn.SendCommandAsync("app.player.mute = " + Js.ToString(value));
        public async Task SetAutoDjAsync(bool value) => await _conn.SendCommandAsync("app.player.autoDJ.enabled = " + Js.ToString(value));
        /// <summary>
        /// The target is computed from the cached TrackLengthMs and truncated to whole
        /// milliseconds. Example: progress 0.5 of 200000 ms seeks to 100000.
        /// </summary>
        public async Task SetProgressAsync(double progress) => await SetTrackPositionAsync((long)((TrackLengthMs) * progress));
        public async Task SetRepeatPlaylistAsync(bool value) => await _conn.SendCommandAsync("app.player.repeatPlaylist = " + Js.ToString(value));
        public async Task SetShuffleAsync(bool value) => await _conn.SendCommandAsync("app.player.shufflePlaylist = " + Js.ToString(value));
        public async Task SetTrackPositionAsync(long position) => await _conn.SendCommandAsync("app.player.seekMSAsync(" + position + ")");
        /// <summary>
        /// Invariant culture writes the number with a dot, for example 0.5. A comma decimal
        /// separator would break the JavaScript expression.
        /// </summary>
        public async Task SetVolumeAsync(double volume) => await _conn.SendCommandAsync("app.player.volume = " + volume.ToString(CultureInfo.InvariantCulture));
        public async Task StartPlaybackAsync() => await _conn.SendCommandAsync("app.player.playAsync()");
        public async Task StopPlaybackAsync() => await _conn.SendCommandAsync("app.player.stopAsync()");
        public async Task TogglePlaybackAsync() => await _conn.SendCommandAsync("app.player.playPauseAsync()");
        /// <summary>
        /// value is a percentage. Example: 50 becomes 0.5 and -100 becomes -1.
        /// </summary>
        public async Task SetPanningAsync(int value) => await _conn.SendCommandAsync("app.player.panning = " + (value / 100.0).ToString(CultureInfo.InvariantCulture));
        public async Task ClearPlaylistAsync() => await _conn.SendCommandAsync("app.player.clearPlaylistAsync()");
        public async Task SetStopAfterCurrentAsync(bool value) => await _conn.SendCommandAsync("app.player.stopAfterCurrentTrack = " + Js.ToString(value));
        /// <summary>
        /// The playlist position is set before playback starts, so playback begins at the chosen
        /// index.
        /// </summary>
        public async Task SetCurrentlyPlayingIndex(int index)
        {
            await _conn.SendCommandAsync("app.player.setPlaylistPosAsync(" + index + ");");
            await StartPlaybackAsync();
        }
    }
}

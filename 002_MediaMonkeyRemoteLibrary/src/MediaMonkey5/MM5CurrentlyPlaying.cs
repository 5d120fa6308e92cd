/*
 * Handles the now-playing list inside the running MediaMonkey. Each method builds a JavaScript
 * call on the injected mmrHelper.currentlyPlaying object and evaluates it through the shared
 * connection, using Get when a typed result is wanted and SendCommandAsync otherwise. The
 * constructor subscribes to the connection's ListenerCallback event. Player events refresh the
 * connection's Player from the event payload, and songlist events mark the cached list hash as
 * stale. RefreshAsync copies the status fields (current id, index, hash and list count) into the
 * properties. Events only arrive after SetListeners has run, and the connection calls it right
 * after constructing this object.
 */
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public class MM5CurrentlyPlaying
    {
        private readonly MediaMonkeyChromeConnection _conn;
        public int ListCount { get; set; }
        public int CurrentlyPlayingId { get; set; }
        public int CurrentlyPlayingIndex { get; set; }
        public long NowPlayingListHash { get; set; }

        public MM5CurrentlyPlaying(MediaMonkeyChromeConnection conn)
        {
            _conn = conn;
            _conn.ListenerCallback += OnListenerCallback;
        }

        /// <summary>
        /// The player event's payload is reserialized to compact JSON and passed to
        /// MM5Player.RefreshAsync, which populates the player from it without another round trip.
        /// Target names other than player and songlist are ignored.
        /// </summary>
        private async void OnListenerCallback(ListenerCallbackData obj)
        {
            if (obj.TargetName == "player")
            {
                await _conn.Player.RefreshAsync(obj.Data.ToString(Newtonsoft.Json.Formatting.None));
            }
            else if (obj.TargetName == "songlist")
            {
                InvalidatePlaylist();
            }
        }

        public async Task SetListeners()
        {
            await _conn.SendCommandAsync("mmrHelper.setListeners();");
        }

        public async Task UnsetListeners()
        {
            await _conn.SendCommandAsync("mmrHelper.unsetListeners();");
        }

        /// <summary>
        /// A supplied status is used as is, which skips the query. Otherwise the status is fetched
        /// with the long timeout. Any exception while reading fields is swallowed. Properties
        /// assigned before the failing one keep their new values, and the rest keep their old ones.
        /// </summary>
        public async Task RefreshAsync(JToken status = null)
        {
            status = status ?? await _conn.Get<JObject>("mmrHelper.currentlyPlaying.getStatus()", MediaMonkeyChromeConnection.LongTimeout).ConfigureAwait(false);
            try
            {
                CurrentlyPlayingId = status.Value<int>("currentId");
                CurrentlyPlayingIndex = status.Value<int>("currentIndex");
                NowPlayingListHash = status.Value<long>("hash");
                ListCount = status.Value<int>("listCount");
            }
            catch { }
        }

        internal Task<string[]> GetIdsFromIndexes(IEnumerable<int> indices)
        {
            return _conn.Get<string[]>("mmrHelper.currentlyPlaying.getIdsFromIndices(" + Js.ToJs(indices) + ");");
        }

        internal void InvalidatePlaylist()
        {
            // -1 marks the cached list as changed. The next RefreshAsync overwrites it with the
            // hash reported by the helper.
            NowPlayingListHash = -1;
        }


        /// <summary>
        /// A null songId is sent as an empty JavaScript string.
        /// </summary>
        public async Task<bool> RemoveAt(int index, string songId = null)
        {
            return await _conn.Get<bool>("mmrHelper.currentlyPlaying.removeAtAsync(" + index + ", " + Js.ToJs(songId ?? "") + ")");
        }

        /// <summary>
        /// songId must parse as a whole number, otherwise a FormatException is thrown before
        /// anything is sent. Example: "123" and index 4 produce duplicateToAsync(123, 4). Invariant
        /// culture keeps culture-specific characters out of the expression.
        /// </summary>
        public async Task DuplicateTo(string songId, int index)
        {
            long id = long.Parse(songId, NumberStyles.Integer, CultureInfo.InvariantCulture);
            await _conn.SendCommandAsync("mmrHelper.currentlyPlaying.duplicateToAsync(" + id.ToString(CultureInfo.InvariantCulture) + ", " + index + ")");
        }

        internal async Task SaveCurrentlyPlaying(string name)
        {
            await _conn.SendCommandAsync("mmrHelper.currentlyPlaying.saveAsAsync(" + Js.ToJs(name) + ");");
        }

        internal async Task MoveTo(int fromIx, int toIx)
        {
            await _conn.SendCommandAsync("mmrHelper.currentlyPlaying.moveToAsync(" + fromIx + ", " + toIx + ");");
        }

        internal async Task<string> RemoveMultiple(IEnumerable<int> indices)
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.removeMultipleAsync(" + Js.ToJs(indices) + ");");
        }

        /// <summary>
        /// Both bounds are inserted into the call unchanged, and the helper decides which items
        /// fall between them.
        /// </summary>
        public async Task<LibraryNode[]> GetTrackDetails(int minIx, int maxIx)
        {
            var res = await _conn.Get<LibraryNode[]>("mmrHelper.currentlyPlaying.getDetailsBetweenAsync(" + minIx + ", " + maxIx + ")");
            return res;
        }

        public async Task<LibraryNode[]> GetTrackDetails(IEnumerable<int> indices)
        {
            var res = await _conn.Get<LibraryNode[]>("mmrHelper.currentlyPlaying.getDetailsForIndicesAsync(" + Js.ToJs(indices) + ")");
            return res;
        }

        internal async Task<string> PlayIndex(int index, Commands cmd)
        {
            // The text of cmd.ToString() is wrapped in single quotes and passed as a JavaScript
            // string argument.
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playIndexAsync(" + index.ToString() + ", '" + cmd.ToString() + "')");
        }

        /// <summary>
        /// This method and the two that follow use the long timeout, because adding many songs can
        /// take longer than the default.
        /// </summary>
        internal async Task<string> PlaySongsById(IList<string> songIds, bool shuffled)
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playSongsByIdAsync(" + Js.ToJs(songIds) + ", " + Js.ToJs(shuffled) + ");", MediaMonkeyChromeConnection.LongTimeout);
        }
        internal async Task<string> PlaySongsNextById(IList<string> songIds, bool shuffled)
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playSongsNextByIdAsync(" + Js.ToJs(songIds) + ", " + Js.ToJs(shuffled) + ");", MediaMonkeyChromeConnection.LongTimeout);
        }

        internal async Task<string> PlaySongsLastById(IList<string> songIds, bool shuffled)
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playSongsLastByIdAsync(" + Js.ToJs(songIds) + ", " + Js.ToJs(shuffled) + ");", MediaMonkeyChromeConnection.LongTimeout);
        }

        public async virtual Task<string> PlayTracks(string query, AddToPlaylistPosition position, bool shuffled)
        {
            // The name of position is lowercased before it is quoted. The query and shuffled flag
            // are converted with Js.ToJs.
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playSongsFromQueryAsync(" + Js.ToJs(position.ToString().ToLower()) + ", " + Js.ToJs(query) + ", " + Js.ToJs(shuffled) + ");", MediaMonkeyChromeConnection.LongTimeout);
        }

        public async virtual Task<string> PlayTracks(IEnumerable<string> queries, AddToPlaylistPosition position, bool shuffled)
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.playSongsFromQueriesAsync(" + Js.ToJs(position.ToString().ToLower()) + ", " + Js.ToJs(queries, true) + ", " + Js.ToJs(shuffled) + ");", MediaMonkeyChromeConnection.LongTimeout);
        }

        public async Task<string> RandomizeNowPlayingAsync()
        {
            return await _conn.Get<string>("mmrHelper.currentlyPlaying.randomize()");
        }
    }
}

/*
 * Routes the remote client's library requests to one handler per DataType, each built around the
 * shared Controller. The requests cover browsing, playback, ratings, track details and playlists.
 * Browsing calls look up the handler for a type and number the returned nodes by their absolute
 * position. Playback first resolves the selected nodes, either directly or by reloading the
 * parent's full contents and picking by index. It then turns them into song queries or ids and
 * passes them to CurrentlyPlaying with a queue position taken from the command. Only the plain
 * PlayLibraryNode and PlayLibraryNodes commands also start playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.LibraryItems;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Translators;
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.MediaMonkey5;

namespace MediaMonkey_Remote_Library.Library
{
    public class Library
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Controller _controller;
        private readonly Dictionary<DataType, LibraryItemBase> _libraryItems;

        public Library(Controller c)
        {
            _controller = c;
            // Keyed by each handler's own Type, so every handler must report a distinct Type or
            // ToDictionary throws when the Library is constructed.
            _libraryItems = new LibraryItemBase[] {
                new Rating(c),
                new Location(c),
                new Genre(c),
                new Artist(c),
                new ClassificationContainer(c),
                new GenreArtist(c),
                new Playlist(c),
                new Year(c),
                new ClassificationBase(c, Classification.Mood),
                new ClassificationBase(c, Classification.Occasion),
                new ClassificationBase(c, Classification.Quality),
                new ClassificationBase(c, Classification.Tempo),
                new GenreArtistAlbum(c),
                new Album(c),
                new AlbumArtist(c),
                new ArtistAlbum(c),
                new Song(c),
                new AllTracks(c),
                new Search(c)
            }.ToDictionary(p => p.Type, p => p);
        }

        public Task<LibraryNode[]> GetLinearPlaylistList()
        {
            // Works only while the handler registered under DataType.Playlist is the Playlist
            // instance, since the cast throws otherwise.
            return ((Playlist)_libraryItems[DataType.Playlist]).GetLinearList();
        }

        public async Task<LibraryNode[]> GetContents(DataType type, string id, int offset, int limit, JObject additionalData = null)
        {
            // Unknown types give an empty result here rather than an exception, unlike
            // GetJsonContents.
            if (!_libraryItems.ContainsKey(type))
            {
                return Array.Empty<LibraryNode>();
            }
            var r = await _libraryItems[type].GetItems(id, offset, limit, additionalData);
            // Indexes are absolute within the item's full list, so offset 40 with three results
            // gives 40, 41 and 42. GetNodesFromIndexes later matches these numbers against
            // positions in the complete contents.
            for (var j = 0; j < r.Length; j++)
            {
                r[j].Index = offset + j;
            }
            return r;
        }

        public Task<int> GetContentCount(DataType type, string id, JObject additionalData = null)
        {
            if (!_libraryItems.ContainsKey(type))
            {
                return Task.FromResult(0);
            }
            return _libraryItems[type].GetItemCount(id, additionalData);
        }

        public async Task<LibraryNode[]> GetLibraryRoot(RemoteClientPermissions permissions)
        {
            // This array sets the display order of the root nodes.
            DataType[] dataTypes = new DataType[]
            {
                DataType.AllTracks,
                DataType.Genre,
                DataType.Album,
                DataType.AlbumArtist,
                DataType.Artist,
                DataType.Year,
                DataType.Rating,
                DataType.Classification,
                DataType.Playlist,
                DataType.Folder,
                DataType.Search,
            };
            var root = new List<LibraryNode>();
            foreach (var dataType in dataTypes)
            {
                // A type whose root node fails, including one with no registered handler, is
                // logged and skipped. Because Index comes from root.Count, the remaining nodes are
                // still numbered without gaps.
                try
                {
                    var node = await _libraryItems[dataType].GetRootNode();
                    node.Index = root.Count;
                    root.Add(node);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to get root node for " + dataType);
                }
            }
            return root.ToArray();
        }

        public async Task<string> PlayMultiple(Communication.Commands cmd, PlaySelectedNode[] nodes, LibraryNode parent, bool shuffled)
        {
            logger.Debug("Got play multiple command; cmd=" + cmd.ToString() + ", shuffled=" + shuffled);
            // For the NowPlaying parent, the selection indexes refer to the current queue rather
            // than to a library handler.
            if (parent.DataType == DataType.NowPlaying)
            {
                return await PlayMultipleFromNowPlaying(cmd, nodes, shuffled);
            }
            // If even one node is unloaded, every node is resolved again by index from the parent.
            // The result then follows the parent's order rather than the order of the selection.
            var loadedNodes = nodes.All(p => p.IsLoaded) ? nodes : (await GetNodesFromIndexes(nodes.Select(p => p.Index), parent)).Select(PlaySelectedNode.FromLibraryNode).ToArray();
            if (!loadedNodes.Any()) {
                return "Nothing to play.";
            }
            var position = GetPlaylistPosition(cmd);
            var queries = new List<string>();
            foreach (var node in loadedNodes)
            {
                // One song query per node, fetched one after another and passed together to
                // PlayTracks.
                queries.Add(await _libraryItems[node.Type].GetSongQuery(node.Id, null));
            }
            var response = await _controller.CurrentlyPlaying.PlayTracks(queries, position, shuffled);
            // Next and Last commands only enqueue the tracks; these two commands also start
            // playback.
            if (cmd == Communication.Commands.PlayLibraryNode || cmd == Communication.Commands.PlayLibraryNodes)
            {
                await _controller.Player5.StartPlaybackAsync();
            }
            return response;
        }

        private async Task<string> PlayMultipleFromNowPlaying(Communication.Commands cmd, PlaySelectedNode[] nodes, bool shuffled)
        {
            // Same rule as PlayMultiple. If any node is unloaded, all ids are looked up from queue
            // positions and converted to strings.
            var songIds = nodes.All(p => p.IsLoaded) ? nodes.Select(p => p.Id).ToList() : (await _controller.CurrentlyPlaying.GetIdsFromIndexes(nodes.Select(p => p.Index))).Select(p => p.ToString()).ToList();
            if (!songIds.Any()) {
                return "Nothing to play.";
            }
            return await PlaySongs(songIds, cmd, shuffled);
        }

        private async Task<List<LibraryNode>> GetNodesFromIndexes(IEnumerable<int> indexes, LibraryNode parent)
        {
            // Used only as a set of wanted positions. A repeated index makes ToDictionary throw
            // ArgumentException.
            var needsLoading = indexes.ToDictionary(p => p, _ => 0);
            var nodes = new List<LibraryNode>();
            if (needsLoading.Any()) {
                // Reads the parent's contents from offset 0 with limit 0 and counts positions from
                // zero. Requested indexes {2, 5} therefore pick the third and sixth nodes, kept in
                // the parent's order.
                var allContents = await _libraryItems[parent.DataType].GetItems(parent.ID, 0, 0, parent.AdditionalData);
                var j = 0;
                foreach (var node in allContents)
                {
                    if (needsLoading.ContainsKey(j))
                    {
                        nodes.Add(node);
                    }
                    ++j;
                }
            }
            return nodes;
        }

        public async Task<string> Play(string type, string id, int index, Communication.Commands cmd, bool randomized)
        {
            logger.Debug("Got play command; type=" + type + ", id=" + id + ", index=" + index.ToString() + ", cmd=" + cmd.ToString());
            // The type arrives as a numeric string, and int.Parse throws FormatException for
            // anything else.
            var dataType = (DataType)int.Parse(type);
            // A queue index of 0 or more plays that entry directly. An index of -1 falls through
            // to the handler lookup below.
            if (dataType == DataType.NowPlaying && index > -1)
            {
                return await _controller.CurrentlyPlaying.PlayIndex(index, cmd);
            }
            if (!_libraryItems.ContainsKey(dataType))
            {
                return "Can't play this library item.";
            }
            var position = GetPlaylistPosition(cmd);
            string songIdsQuery = await _libraryItems[dataType].GetSongQuery(id);
            var response = await _controller.CurrentlyPlaying.PlayTracks(songIdsQuery, position, randomized);
            if (cmd == Communication.Commands.PlayLibraryNode || cmd == Communication.Commands.PlayLibraryNodes)
            {
                await _controller.Player5.StartPlaybackAsync();
            }
            return response;
        }

        /// <summary>
        /// Maps both the single and multiple variants of a command to one position. For example,
        /// PlayLibraryNodesLast gives Last, and any other command, including the plain play
        /// commands, gives Now.
        /// </summary>
        private AddToPlaylistPosition GetPlaylistPosition(Communication.Commands cmd)
        {
            switch (cmd)
            {
                case Communication.Commands.PlayLibraryNodeNext:
                case Communication.Commands.PlayLibraryNodesNext:
                    return AddToPlaylistPosition.Next;
                case Communication.Commands.PlayLibraryNodeLast:
                case Communication.Commands.PlayLibraryNodesLast:
                    return AddToPlaylistPosition.Last;
                default:
                    return AddToPlaylistPosition.Now;
            }
        }

        private async Task<string> PlaySongs(IList<string> songIds, Communication.Commands cmd, bool shuffled)
        {
            if (songIds == null)
            {
                throw new Exception("Couldn't find the given songs.");
            }
            logger.Debug("Going to play '" + songIds.Count + "' songs.");
            string res = await PlaySongsInternal(songIds, cmd, shuffled);
            if (cmd == Communication.Commands.PlayLibraryNode || cmd == Communication.Commands.PlayLibraryNodes)
            {
                await _controller.Player5.StartPlaybackAsync();
            }
            return res;
        }

        /// <summary>
        /// Unlike GetPlaylistPosition, any command outside the six play variants throws here
        /// instead of defaulting.
        /// </summary>
        private Task<string> PlaySongsInternal(IList<string> songIds, Communication.Commands cmd, bool shuffled)
        {
            switch (cmd)
            {
                case Communication.Commands.PlayLibraryNode:
                case Communication.Commands.PlayLibraryNodes:
                    return _controller.CurrentlyPlaying.PlaySongsById(songIds, shuffled);
                case Communication.Commands.PlayLibraryNodeNext:
                case Communication.Commands.PlayLibraryNodesNext:
                    return _controller.CurrentlyPlaying.PlaySongsNextById(songIds, shuffled);
                case Communication.Commands.PlayLibraryNodeLast:
                case Communication.Commands.PlayLibraryNodesLast:
                    return _controller.CurrentlyPlaying.PlaySongsLastById(songIds, shuffled);
                default:
                    throw new Exception("Invalid play command.");
            }
        }

        public Task SetRating(int songID, int value)
        {
            // Song id and rating value are integers, concatenated straight into the script call.
            return _controller.MM5Conn.SendCommandAsync("mmrHelper.library.setRatingAsync(" + songID +", " + value +")");
        }

        /// <summary>
        /// Returns rows of [key, label, value], or null when the track is not found. A fixed list
        /// of known fields comes first, then every other non-null property of the track that is not
        /// hidden.
        /// </summary>
        public async Task<List<string[]>> GetTrackDetails(int id)
        {
            var track = await _controller.Database.GetTrackById(id);
            if (track == null) {
                return null;
            }
            var list = new List<string[]>();
            // Strings are dropped when null or whitespace. Integers and doubles are dropped at or
            // below their min, and doubles are shown with three decimals.
            void accept(string key, string name = null) => accept_func<string>(key, name, string.IsNullOrWhiteSpace);
            void acceptInteger(string key, string name = null, int min = int.MinValue) => accept_func<int>(key, name, p => p <= min, p => p.ToString());
            void acceptDouble(string key, string name = null, double min = double.MinValue) => accept_func<double>(key, name, p => p <= min, p => p.ToString("n3"));
            void accept_func<T>(string key, string name = null, Func<T, bool> excludeFunc = null, Func<T, string> transformFunc = null)
            {
                if (name == null) {
                    // The default label capitalises the key's first letter, so "bitrate" becomes
                    // "Bitrate".
                    name = key.Substring(0, 1).ToUpper() + key.Substring(1);
                }
                // A missing key adds no row.
                if (track[key] == null) {
                    return;
                }
                var value = track.Value<T>(key);
                if (value == null) {
                    return;
                }
                if (excludeFunc != null && excludeFunc(value)) {
                    return;
                }
                list.Add(new[] { key, name, transformFunc != null ? transformFunc(value) : value.ToString() });
            }
            // -1 reads "Not rated"; otherwise 70 becomes 70 / 20 = 3.5 and reads "3.5 stars".
            string rating(int p)
            {
                if (p == -1) {
                    return "Not rated";
                }
                return RatingToReadable(p).ToString("n1") + " stars";
            }
            accept("title");
            accept("albumArtist", "Album artist");
            accept("album");
            accept("artist");
            // min 0 drops years of 0 or below.
            acceptInteger("year", null, 0);
            acceptInteger("origYear", "Original year", 0);
            accept("origTitle", "Original title");
            accept("origArtist", "Original artist");
            accept("discNumber", "Disc number");
            accept("episodeNumber", "Episode number");
            accept("conductor", "Conductor");
            accept("director", "Director");
            accept("composer", "Composer");
            accept("publisher", "Publisher");
            accept("author", "Author");
            accept("lyricist", "Lyricist");
            accept("genre", "Genre");
            // Ratings below -1 are dropped, and -1 is kept so it can show as "Not rated".
            accept_func<int>("rating", "Rating", p => p < -1, rating);
            accept_func<string>("date", "Date", null, p => LibraryNode.ParseDate(p, out var d) ? d.ToString("yyyy-MM-dd") : p);
            accept("lastTimePlayed", "Last played");
            acceptInteger("playCounter", "Play count");
            // Treated as milliseconds, so 215000 formats as "00:03:35".
            accept_func<int>("songLength", "Length", null, p => new TimeSpan(0,0,0,0,p).ToString());
            acceptInteger("trackNumber", "Track number");
            // A value of -1 or below is omitted.
            acceptInteger("bpm", "Beats per minute", -1);
            acceptInteger("bps", "Beats per second", -1);
            accept("mood", "Mood");
            accept("tempo", "Tempo");
            accept("occasion", "Occasion");
            accept("quality", "Quality");
            // With the default min of int.MinValue, only int.MinValue itself is excluded.
            acceptInteger("bitrate");
            acceptInteger("vbr", "Variable bitrate");
            acceptInteger("frequency");
            acceptDouble("volumeLeveling", "Volume leveling");
            // Adds custom1 to custom10, labelled "Custom 1" to "Custom 10".
            for (int i = 1; i <= 10; i++)
            {
                accept("custom" + i, "Custom " + i);
            }
            accept("trackTypeStr", "Track type");
            accept("filename", "File name");
            // Shown in binary megabytes, so 5242880 bytes becomes "5.00 MB".
            accept_func<long>("fileLength", "File size", null, p => (p / (1024.0 * 1024.0)).ToString("n2") + " MB");
            accept("fileType", "File type");
            accept("mimeType", "MIME Type");
            accept("path", "Path");
            accept("mediaLabel", "Media label");
            // Holds the keys already emitted plus internal fields that are never shown. A key
            // tested above but rejected, such as year 0, is not in this set. The loop below
            // therefore tests it again with its own defaults.
            var doneKeys = new HashSet<string>(
                list.Select(p => p[0])
                .Concat(new[] { "id", "idsong", "idalbum", "playlistSongOrder", "idPlaylistSong", "summary", "trackTypeStringId", "longTextLoaded", "allAddonsReaded", "temporaryOrder", "idMedia", "mediaSN", "supportPin", "isObservable", "objectType", "persistentID", "native", "trackNumberInt", "maxSample", "normalizeTrack", "normalizeAlbum" })
            );
            foreach (var p in track)
            {
                if (p.Value == null || p.Value.Type == JTokenType.Null || doneKeys.Contains(p.Key)) {
                    continue;
                }
                // Integer properties hide values of -1 and below; all other types go through the
                // string rule.
                if (p.Value.Type == JTokenType.Integer) {
                    acceptInteger(p.Key, null, -1);
                } else {
                    accept(p.Key);
                }
            }
            return list;
        }

        /// <summary>
        /// Clamps to the range -1 to 100. -1 stays -1.0, and anything else is divided by 20 for a 0
        /// to 5 star scale, so 100 gives 5.0.
        /// </summary>
        private double RatingToReadable(int rating)
        {
            if (rating < -1) {
                rating = -1;
            }
            if (rating > 100) {
                rating = 100;
            }
            if (rating == -1)
            {
                return -1.0;
            }
            return rating / 20f;
        }

        public Task<LibraryNode[]> GetSongList(IList<string> songIds)
        {
            // The ids are serialised by Js.ToJs into the script call, which returns the nodes.
            return _controller.MM5Conn.Get<LibraryNode[]>("mmrHelper.library.getLibraryNodesBySongIdsAsync(" + Js.ToJs(songIds) + ");");
        }

        public Task<string[]> GetListsFromDB()
        {
            // Each row becomes IDListType, then "µ", then TextData with every "€" removed. Rows
            // are ordered by list type and then by SortOrder.
            return _controller.Database.Query("SELECT IDListType, TextData FROM Lists ORDER BY IDListType, SortOrder ASC", w => w.Value<string>(0) + "µ" + w.Value<string>(1).Replace("€", ""));
        }

        public async Task<JObject> GetJsonContents(LibraryData node, int start, int count)
        {
            if (!_libraryItems.ContainsKey(node.Type))
            {
                // An unknown type throws here, where GetContents would return an empty array.
                throw new System.IO.InvalidDataException("Can't open this library item.");
            }
            var resp = new JObject();
            var item = _libraryItems[node.Type];
            // Count and the requested page come from the same handler, so the client can page
            // through the full list.
            resp["count"] = await item.GetItemCount(node.Id);
            resp["items"] = JArray.FromObject(await item.GetItems(node.Id, start, count));
            return resp;
        }

        public Task<string> AddToNewPlaylist(string name, PlaySelectedNode[] nodes)
        {
            // The task is returned without await. The catch therefore handles only exceptions
            // raised while building and starting the call, and a task that faults later reaches
            // the caller.
            try {
                // The name is JSON-encoded into a quoted literal, with null sent as an empty
                // string.
                return _controller.MM5Conn.Get<string>("mmrHelper.playlists.addToNewByTrackIdsAsync(" + JsonConvert.SerializeObject(name ?? "") + ", " + Js.ToJs(nodes.Select(p => p.Id)) + ");");
            } catch (Exception e) {
                logger.Error(e, "Failed to create new playlist: " + name + "; " + nodes.Length);
                return Task.FromResult("Failed to add to playlist: " + e.Message);
            }
        }

        public async Task<string> AddToPlaylist(int playlistId, PlaySelectedNode[] nodes)
        {
            try
            {
                var queries = new List<string>();
                foreach (var node in nodes)
                {
                    // A node whose type has no handler throws KeyNotFoundException, which is
                    // caught below and reported as a message.
                    queries.Add(await _libraryItems[node.Type].GetSongQuery(node.Id));
                }
                return await _controller.MM5Conn.Get<string>("mmrHelper.playlists.addToExistingByQueriesAsync(" + playlistId + ", " + Js.ToJs(queries, true) + ");");
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to add to playlist: " + playlistId + "; " + nodes.Length);
                return "Failed to add to playlist: " + e.Message;
            }
        }
    }
}

/*
 * Drives the server's play, queue, edit and playlist commands against a running MediaMonkey
 * process and checks the now-playing list after each one. Every test gets a fresh process pair
 * from MediaMonkeyProcess.WithServer, sends commands through PlayerTests.Run, and reads the list
 * back with NowPlaying. NowPlaying first asks GetStatus for the list length, then fetches that
 * many entries. Replies are judged by their "m" or "e" text and their "s" code. The small builders
 * below shape the node, selection and loaded or unloaded JSON that the play and playlist commands
 * take.
 */
using System;
using System.Linq;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Enums;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.PlayerTests;

namespace Backend.Tests
{
    /// <summary>
    /// The now-playing list, playing from the library and playlists, through the real server and the MediaMonkey stand-in
    /// (whose now-playing list starts as the sample library's 15 tracks in id order).
    /// </summary>
    public class NowPlayingTests
    {
        /// <summary>
        /// The order the server plays the AllTracks node in, as PlaysEveryLibraryTypeNow asserts.
        /// The shuffle checks compare against it only after sorting, so they test which tracks are
        /// present and not their order.
        /// </summary>
        private static readonly int[] AllTracks = { 10, 11, 12, 7, 8, 9, 13, 14, 15, 4, 5, 6, 1, 2, 3 };

        /// <summary>
        /// A node as the play commands read it. Index defaults to 0 and only matters where an entry
        /// is picked by position, such as the start node of AddParentStartPlayingThis.
        /// </summary>
        private static JObject Node(DataType type, string id, int index = 0) => new JObject { ["DataType"] = (int)type, ["ID"] = id, ["Index"] = index };

        /// <summary>
        /// The selection commands take a parent node plus the chosen children. An empty params
        /// array gives an empty selection, which PlaysASelectionOfNodes expects to answer "Nothing
        /// to play.".
        /// </summary>
        private static JObject Selection(JObject parent, params JObject[] selection) => new JObject { ["parent"] = parent, ["selection"] = new JArray(selection) };

        /// <summary>
        /// A selected child named by type and id, so the server needs no position to find it.
        /// </summary>
        private static JObject Loaded(DataType type, string id) => new JObject { ["t"] = (int)type, ["i"] = id };

        /// <summary>
        /// A selected child named only by its position within the parent's listing. The server has
        /// to list the parent to resolve it.
        /// </summary>
        private static JObject Unloaded(int index) => new JObject { ["p"] = index };

        /// <summary>
        /// Success text sits in "m" and error text in "e", so one helper lets the tests compare
        /// either kind of reply against a plain string.
        /// </summary>
        private static string Message(JObject reply) => reply.Value<string>("m") ?? reply.Value<string>("e");

        /// <summary>
        /// Reads the track ids of a reply's node array in order, so lists can be compared with
        /// Assert.Equal.
        /// </summary>
        private static int[] Ids(JToken nodes) => nodes.Select(n => n.Value<int>("ID")).ToArray();

        private static int[] NowPlaying(ServerProcess server)
        {
            // Asks for entries 0 to length-1. An empty list becomes the range 0..-1, and
            // EditsTheNowPlayingList expects that to come back empty.
            var count = ((JObject)server.Send(Commands.GetStatus)["ns"]).Value<int>("l");
            return Ids(Run(server, Commands.GetMultipleSongDetails, null, 0, count - 1)["d"]);
        }

        /// <summary>The tracks of a playlist, browsed as the client does.</summary>
        private static JArray Playlist(ServerProcess server, string id) =>
            (JArray)Run(server, Commands.GetLibraryContents, new JObject { ["type"] = (int)DataType.Playlist, ["id"] = id, ["count"] = 0 })["d"];

        [Fact]
        public void PlaysEveryLibraryTypeNow()
        {
            // Each case pairs a library type and id with the tracks it should put on the list, in
            // order. Compound types join their ids with ';'. The two Folder cases show that folder
            // "-1" orders 10, 12, 11 differently from AllTracks.
            var cases = new (DataType type, string id, int[] songs)[]
            {
                (DataType.Song, "7", new[] { 7 }), (DataType.Album, "2", new[] { 4, 5, 6 }), (DataType.Artist, "3", new[] { 10, 12 }),
                (DataType.AlbumArtist, "2", new[] { 7, 8, 9 }), (DataType.GenreArtist, "2;2", new[] { 7, 8, 9 }),
                (DataType.GenreArtistAlbum, "3;3;4", new[] { 10, 11, 12 }), (DataType.ArtistAlbum, "1;2", new[] { 4, 5, 6 }),
                (DataType.Year, "1975", new[] { 13, 14 }), (DataType.Rating, "101", new[] { 7, 3 }), (DataType.Mood, "Calm", new[] { 11, 7, 8, 14, 4 }),
                (DataType.Playlist, "4", new[] { 1, 2, 10 }), (DataType.Folder, "2", new[] { 4, 5, 6, 1, 2, 3 }), (DataType.AllTracks, "-1", AllTracks),
                (DataType.ArtistAlbum, "2;4", new[] { 11 }), (DataType.Folder, "-1", new[] { 10, 12, 11, 7, 8, 9, 13, 14, 15, 4, 5, 6, 1, 2, 3 })
            };
            MediaMonkeyProcess.WithServer(server =>
            {
                foreach (var (type, id, songs) in cases)
                {
                    // The prefix matches both "track" and "tracks". Song "7" gives "Playing 1
                    // track", and Album "2" gives "Playing 3 tracks".
                    Assert.StartsWith("Playing " + songs.Length + " track", Message(Run(server, Commands.PlayLibraryNode, null, (int)type, id)));
                    // Playing a node replaces the whole list rather than adding to it, because
                    // each case sees only its own tracks.
                    Assert.Equal(songs, NowPlaying(server));
                    var status = (JObject)server.Send(Commands.GetStatus)["ns"];
                    // After each play the status shows "p" as 1 and the current id as the node's
                    // first track.
                    Assert.Equal(1, status.Value<int>("p"));
                    Assert.Equal(songs[0], status.Value<int>("cid"));
                }
                // The shuffle option travels in the JSON part, not in the arguments.
                Run(server, Commands.PlayLibraryNode, new JObject { ["shuffle"] = true }, (int)DataType.AllTracks, "-1");
                var shuffled = NowPlaying(server);
                // Fails only if the shuffle reproduced the exact order of all 15 tracks.
                Assert.NotEqual(AllTracks, shuffled);
                Assert.Equal(AllTracks.OrderBy(i => i), shuffled.OrderBy(i => i));

                // An id that is no number is only a value that matches nothing.
                Assert.Equal("Nothing to play.", Message(Run(server, Commands.PlayLibraryNode, null, (int)DataType.Genre, "x")));
                // A play that finds nothing must leave the shuffled list as it was.
                Assert.Equal(shuffled, NowPlaying(server));
            });
        }

        [Fact]
        public void QueuesLibraryNodesNextAndLast()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // The list becomes just track 7, then playback stops, so the queue commands below
                // run with nothing playing.
                Run(server, Commands.PlayLibraryNode, null, (int)DataType.Song, "7");
                Run(server, Commands.Stop, null);
                Assert.Equal("Queued 3 tracks to play next.", Message(Run(server, Commands.PlayLibraryNodeNext, null, (int)DataType.Album, "2")));
                Assert.Equal("Added 3 tracks to the end.", Message(Run(server, Commands.PlayLibraryNodeLast, null, (int)DataType.Playlist, "4")));
                // Next puts album 2 (4, 5, 6) straight after the current track 7. Last appends
                // playlist 4 (1, 2, 10) at the end.
                Assert.Equal(new[] { 7, 4, 5, 6, 1, 2, 10 }, NowPlaying(server));
                // Queueing does not start playback: "p" stays absent after Stop.
                Assert.Null(server.Send(Commands.GetStatus)["ns"]["p"]);
            });
        }

        [Fact]
        public void PlaysANowPlayingEntryByIndex()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // With the NowPlaying type the third argument is a list index. Index 2 of the
                // starting list 1..15 holds track 3.
                Assert.Equal("Playing 'The Long Way Home'.", Message(Run(server, Commands.PlayLibraryNode, null, (int)DataType.NowPlaying, "-1", 2)));
                var status = (JObject)server.Send(Commands.GetStatus)["ns"];
                Assert.Equal(3, status.Value<int>("cid"));
                Assert.Equal(2, status.Value<int>("i"));
                // Entry 0 (track 1) is inserted after the current index 2, so it lands at index 3.
                Assert.Equal("Queued 'Headlights' to play next.", Message(Run(server, Commands.PlayLibraryNodeNext, null, (int)DataType.NowPlaying, "-1", 0)));
                // The list now has 16 entries, so index 15 is track 15, and the copy is appended.
                // This gives the 17-entry list checked below.
                Assert.Equal("Added 'Old Pine Reel' to the end.", Message(Run(server, Commands.PlayLibraryNodeLast, null, (int)DataType.NowPlaying, "-1", 15)));
                Assert.Equal(new[] { 1, 2, 3, 1, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 15 }, NowPlaying(server));
            });
        }

        [Fact]
        public void PlaysASelectionOfNodes()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Parent for the album selections; id "-1" stands for the whole album listing in
                // these calls.
                var albums = Node(DataType.Album, "-1");
                // Album 5 holds 13, 14, 15, and song 1 makes a fourth track. The list becomes 13,
                // 14, 15, 1, and playback starts.
                Assert.Equal("Playing 4 tracks.", Message(Run(server, Commands.PlayLibraryNodes,
                    Selection(albums, Loaded(DataType.Album, "5"), Loaded(DataType.Song, "1")))));
                Assert.Equal(1, server.Send(Commands.GetStatus)["ns"].Value<int>("p"));

                // By index: albums sorted by name ("Blue Room Sessions" first, "Timber and Smoke" fifth), a track search, now playing.
                Assert.Equal("Queued 6 tracks to play next.", Message(Run(server, Commands.PlayLibraryNodesNext, Selection(albums, Unloaded(0), Unloaded(4)))));
                // A search node carries its query in AdditionalData. This one asks for tracks
                // titled "Bloom", which resolves to track 10.
                var search = Node(DataType.Search, "search");
                search["AdditionalData"] = new JObject { ["type"] = (int)SearchType.Tracks, ["title"] = "Bloom" };
                Assert.Equal("Added 1 track to the end.", Message(Run(server, Commands.PlayLibraryNodesLast, Selection(search, Unloaded(0)))));
                Assert.Equal("Added 2 tracks to the end.", Message(Run(server, Commands.PlayLibraryNodesLast,
                    Selection(Node(DataType.NowPlaying, "-1"), Unloaded(1), Unloaded(2)))));
                // Trace: the list from the queue above, then 10 from the search, then 7 and 8
                // copied from now-playing indexes 1 and 2.
                Assert.Equal(new[] { 13, 7, 8, 9, 13, 14, 15, 14, 15, 1, 10, 7, 8 }, NowPlaying(server));
                // Song "x" matches nothing and is skipped. Only song 3 counts, so the reply speaks
                // of 1 track.
                Assert.Equal("Added 1 track to the end.", Message(Run(server, Commands.PlayLibraryNodesLast,
                    Selection(Node(DataType.NowPlaying, "-1"), Loaded(DataType.Song, "x"), Loaded(DataType.Song, "3")))));

                Assert.Equal("Nothing to play.", Message(Run(server, Commands.PlayLibraryNodes, Selection(albums))));
            });
        }

        [Fact]
        public void PlaysTheParentFromTheChosenNode()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Plays all of album 1 but starts from its entry at index 1 (song 2), instead of
                // from the top.
                var json = new JObject { ["parent"] = Node(DataType.Album, "1"), ["start"] = Node(DataType.Song, "2", 1) };
                Assert.Equal("Playing 3 tracks.", Message(Run(server, Commands.AddParentStartPlayingThis, json)));
                Assert.Equal(new[] { 1, 2, 3 }, NowPlaying(server));
                var status = (JObject)server.Send(Commands.GetStatus)["ns"];
                Assert.Equal(2, status.Value<int>("cid"));
                Assert.Equal(1, status.Value<int>("i"));
                Assert.Equal(1, status.Value<int>("p"));
            });
        }

        [Fact]
        public void GetsDetailsOfNowPlayingEntries()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Arguments 1 and 2 are an inclusive index range. Each entry carries its list
                // Index and a Length formatted as m:ss.
                var range = Run(server, Commands.GetMultipleSongDetails, null, 1, 2)["d"];
                Assert.Equal(new[] { "Empty Motel", "The Long Way Home" }, range.Select(n => n.Value<string>("Title")));
                Assert.Equal(new[] { 1, 2 }, range.Select(n => n.Value<int>("Index")));
                Assert.Equal("3:07", range[0].Value<string>("Length"));

                // A single comma-separated argument asks by track id. Replies follow the order
                // asked (15 then 3), not list order.
                var byId = Run(server, Commands.GetMultipleSongDetails, null, "15,3")["d"];
                Assert.Equal(new[] { "Old Pine Reel", "The Long Way Home" }, byId.Select(n => n.Value<string>("Title")));

                // By index, the entry at 14 (track 15) comes before the one at 0 (track 1), and
                // each keeps its Index.
                var byIndex = Run(server, Commands.GetMultipleSongDetailsByIndex, null, "14,0")["d"];
                Assert.Equal(new[] { 15, 1 }, Ids(byIndex));
                Assert.Equal(new[] { 14, 0 }, byIndex.Select(n => n.Value<int>("Index")));
            });
        }

        [Fact]
        public void EditsTheNowPlayingList()
        {
            MediaMonkeyProcess.WithServer(server =>
            {
                // Starts at -1 so the first Changes call compares against a value no real hash is
                // assumed to have.
                long hash = -1;
                // Checks one edit: the reply succeeded, the status "lhash" differs from the last
                // recorded one, and, when ids are given, the list equals them.
                void Changes(JObject reply, params int[] list)
                {
                    Assert.Equal((int)NetworkStatus.Success, reply.Value<int>("s"));
                    var now = server.Send(Commands.GetStatus)["ns"].Value<long>("lhash");
                    Assert.NotEqual(hash, now);
                    hash = now;
                    if (list.Length > 0) Assert.Equal(list, NowPlaying(server));
                }
                Changes(Run(server, Commands.PlayLibraryNode, null, (int)DataType.Playlist, "1"), 3, 7, 11, 4);
                // Moves the entry at index 0 (track 3) to index 2.
                Changes(Run(server, Commands.MoveTo, null, 0, 2), 7, 11, 3, 4);
                // The arguments are a track id and the index it is expected at. Track 4 is not at
                // index 0, so nothing is removed.
                Assert.Equal("The song wasn't found at this position. Please try again.", Message(Run(server, Commands.RemoveByIndex, null, 4, 0)));
                Assert.Equal(new[] { 7, 11, 3, 4 }, NowPlaying(server));
                Changes(Run(server, Commands.RemoveByIndex, null, 7, 0), 11, 3, 4);
                // Puts a copy of track 3 at index 0.
                Changes(Run(server, Commands.Duplicate, null, 3, 0), 3, 11, 3, 4);
                // Removes the entries at indexes 0 and 3 (both track 3), leaving 11 and 3.
                var removed = Run(server, Commands.RemoveMultipleFromPlaylist, null, 0, 3);
                Assert.Equal("Removed 2 tracks.", Message(removed));
                Changes(removed, 11, 3);

                // With no ids given, Changes checks only success and the hash change.
                Changes(Run(server, Commands.PlayLibraryNode, null, (int)DataType.AllTracks, "-1"));
                var shuffled = Run(server, Commands.RandomizeNowPlaying, null);
                Assert.Equal("Shuffled 15 tracks.", Message(shuffled));
                Changes(shuffled);
                Assert.Equal(AllTracks.OrderBy(i => i), NowPlaying(server).OrderBy(i => i));
                var cleared = Run(server, Commands.ClearPlaylist, null);
                Assert.Equal("Playlist cleared.", Message(cleared));
                Changes(cleared);
                Assert.Empty(NowPlaying(server));
            });
        }

        [Fact]
        public void SavesTheListAsAPlaylist()
        {
            // A client file holding one "editor" entry with Read and ModifyLibrary. The default
            // "test-client" is not in it.
            var home = ServerProcess.HomeWithClients(("editor", new JObject { ["Read"] = true, ["ModifyLibrary"] = true }));
            MediaMonkeyProcess.WithServer(server =>
            {
                // Before switching ids, the request comes from "test-client" and is refused for
                // lack of rights.
                Assert.Equal((int)NetworkStatus.InvalidElevation, Run(server, Commands.SavePlaylist, null, "Mine").Value<int>("s"));
                server.ClientId = "editor";
                Assert.Equal("Invalid playlist name.", Message(Run(server, Commands.SavePlaylist, null, "")));
                Assert.Equal(0, Run(server, Commands.SavePlaylist, null, "Mine").Value<int>("s"));

                // Playlist "-1" lists the playlists themselves, so the new one is found there by
                // title.
                var mine = Playlist(server, "-1").Single(n => n.Value<string>("Title") == "Mine");
                // The saved playlist holds the untouched starting list, 1..15, in order.
                Assert.Equal(Enumerable.Range(1, 15), Ids(Playlist(server, mine.Value<string>("ID"))));
            }, home: home);
        }

        [Fact]
        public void AddsToPlaylists()
        {
            var home = ServerProcess.HomeWithClients(("editor", new JObject { ["Read"] = true, ["ModifyLibrary"] = true }));
            MediaMonkeyProcess.WithServer(server =>
            {
                // "pId" names an existing playlist (1, titled Favourites). The nodes are resolved
                // to tracks before adding.
                var toFavourites = new JObject { ["pId"] = 1, ["nodes"] = new JArray(Loaded(DataType.Album, "5")) };
                Assert.Equal((int)NetworkStatus.InvalidElevation, Run(server, Commands.AddToPlaylist, toFavourites).Value<int>("s"));
                server.ClientId = "editor";
                Assert.Equal("Added 3 tracks to playlist 'Favourites'.", Message(Run(server, Commands.AddToPlaylist, toFavourites)));
                // Album 5's tracks 13, 14, 15 are appended after the playlist's existing 3, 7, 11,
                // 4.
                Assert.Equal(new[] { 3, 7, 11, 4, 13, 14, 15 }, Ids(Playlist(server, "1")));

                // "new" in place of "pId" creates a playlist with that name, and the tracks keep
                // the order of the nodes.
                var toNew = new JObject { ["new"] = "Fresh", ["nodes"] = new JArray(Loaded(DataType.Song, "5"), Loaded(DataType.Song, "2")) };
                Assert.Equal("Added 2 tracks to playlist 'Fresh'.", Message(Run(server, Commands.AddToPlaylist, toNew)));
                var fresh = Playlist(server, "-1").Single(n => n.Value<string>("Title") == "Fresh");
                Assert.Equal(new[] { 5, 2 }, Ids(Playlist(server, fresh.Value<string>("ID"))));
            }, home: home);
        }
    }
}

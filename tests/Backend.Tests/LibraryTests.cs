/*
 * Tests the library commands against a server and player started by MediaMonkeyProcess.WithServer
 * with its sample library, comparing names, counts and indexes in the replies. Contents builds a
 * GetLibraryContents request from a node type, an id, a page size and a start. Search puts its
 * filters under "additional", typed as a search, and Values picks one field from each item of the
 * reply's "d" array. A reply carries its page in "d" and the total in "count"; the tests pass a
 * count of 0 to get a whole list. The last test also builds the library inside this process and
 * compares its results with what the commands send.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using MediaMonkey_Remote_Library;
using MediaMonkey_Remote_Library.Communication;
using MediaMonkey_Remote_Library.Communication.Translators;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Browsing and searching the library, track details, ratings, lyrics and album art, through the real server and the
    /// MediaMonkey stand-in with its sample library.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// An id of "-1" lists the top of a type, and nested nodes join their ids with ";", for
        /// example "1;1;1" for genre, artist and album. Items carry Index values counted from
        /// start, so start 2 gives 2, 3, 4.
        /// </summary>
        private static JObject Contents(ServerProcess s, DataType type, string id, int count = 0, int start = 0, JObject additional = null)
        {
            var j = new JObject { ["type"] = (int)type, ["id"] = id, ["count"] = count, ["start"] = start };
            if (additional != null) j["additional"] = additional;
            return s.Request(new JObject { ["c"] = (int)Commands.GetLibraryContents, ["j"] = j });
        }

        /// <summary>
        /// Some node types carry a count in a field other than Title, such as "Tracks: 3" in Album
        /// or Artist, so the field can be chosen.
        /// </summary>
        private static string[] Values(JObject reply, string key = "Title") => reply["d"].Select(n => n.Value<string>(key)).ToArray();

        private static JObject Search(ServerProcess s, SearchType type, JObject filters, int count = 0, int start = 0)
        {
            // This writes "type" into the caller's JObject.
            filters["type"] = (int)type;
            return Contents(s, DataType.Search, "search", count, start, filters);
        }

        [Fact]
        public void ListsTheRootNodesWithTheirCounts()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var root = s.Send(Commands.GetRootLibraryNodes);
                // The eleven root nodes come in this fixed order, each with a summary in its
                // Artist field.
                Assert.Equal(new[] { "All tracks", "Genres", "Albums", "Album artists", "Artists", "Years", "Ratings", "Classifications",
                    "Playlists", "Location", "Search" }, Values(root));
                Assert.Equal(new[] { "Tracks: 15", "Genres: 4", "Albums: 5", "Artists: 4", "Artists: 4", "From 1975 to 2018", "12 different ratings",
                    "4 different classifications", "Playlists: 3", "Tracks: 15", "No search performed yet." }, Values(root, "Artist"));
                // Root indexes run 0 to 10, matching the count of 11.
                Assert.Equal(Enumerable.Range(0, 11), root["d"].Select(n => n.Value<int>("Index")));
                Assert.Equal(11, root.Value<int>("count"));
            });
        }

        [Fact]
        public void BrowsesGenresDownToTracks()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var genres = Contents(s, DataType.Genre, "-1");
                Assert.Equal(new[] { "Electronic", "Folk", "Jazz", "Rock" }, Values(genres));
                // Jazz counts 4 tracks, one of them also tagged Electronic, so a track with two
                // genres counts under both.
                Assert.Equal(new[] { "Tracks: 3", "Tracks: 3", "Tracks: 4", "Tracks: 6" }, Values(genres, "Album"));

                // Rock: one album artist with two albums; a page of one from the second on, with the total.
                var artists = Contents(s, DataType.Genre, "1");
                Assert.Equal(new[] { "The Quiet Hours" }, Values(artists));
                Assert.Equal("Albums: 2", artists["d"][0].Value<string>("Album"));
                // With a page of one starting at 1, only the second album comes back, with Index
                // 1, while "count" stays at the total of 2.
                var albums = Contents(s, DataType.GenreArtist, "1;1", 1, 1);
                Assert.Equal(new[] { "Night Roads (1999)" }, Values(albums));
                Assert.Equal(1, albums["d"][0].Value<int>("Index"));
                Assert.Equal(2, albums.Value<int>("count"));
                // The album's tracks come in album order, not sorted by title.
                Assert.Equal(new[] { "Headlights", "Empty Motel", "The Long Way Home" }, Values(Contents(s, DataType.GenreArtistAlbum, "1;1;1")));

                // Jazz holds one track of Circuit Garden's album, tagged "Electronic; Jazz".
                Assert.Equal(new[] { "Circuit Garden", "Mira Solenne" }, Values(Contents(s, DataType.Genre, "2")));
                var signal = Contents(s, DataType.GenreArtist, "2;3");
                Assert.Equal("Tracks: 1", signal["d"][0].Value<string>("Album"));
                // The album's id is taken from the reply rather than built by hand.
                Assert.Equal(new[] { "Static Garden" }, Values(Contents(s, DataType.GenreArtistAlbum, signal["d"][0].Value<string>("ID"))));
            });
        }

        [Fact]
        public void BrowsesTracksAlbumsArtistsAndYears()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var tracks = Contents(s, DataType.AllTracks, "-1", 3, 2);
                // All tracks are sorted by title; start 2 with count 3 yields indexes 2 to 4 out
                // of 15.
                Assert.Equal(new[] { "Blue Room", "Cabin Song", "Empty Motel" }, Values(tracks));
                Assert.Equal(new[] { 2, 3, 4 }, tracks["d"].Select(n => n.Value<int>("Index")));
                Assert.Equal(15, tracks.Value<int>("count"));

                var albums = Contents(s, DataType.Album, "-1", 2, 1);
                Assert.Equal(new[] { "Harbor Lights (2003)", "Night Roads (1999)" }, Values(albums));
                Assert.Equal(5, albums.Value<int>("count"));
                var nightRoads = Contents(s, DataType.Album, "1");
                Assert.Equal(new[] { "Headlights", "Empty Motel", "The Long Way Home" }, Values(nightRoads));
                // Lengths are given as minutes and seconds.
                Assert.Equal(new[] { "3:34", "3:07", "4:05" }, Values(nightRoads, "Length"));

                var albumArtists = Contents(s, DataType.AlbumArtist, "-1");
                Assert.Equal(new[] { "Circuit Garden", "Mira Solenne", "Old Pine Band", "The Quiet Hours" }, Values(albumArtists));
                // The fourth album artist's Artist field holds its album count.
                Assert.Equal("Albums: 2", albumArtists["d"][3].Value<string>("Artist"));
                Assert.Equal(new[] { "Harbor Lights (2003)", "Night Roads (1999)" }, Values(Contents(s, DataType.AlbumArtist, "1")));

                // An artist's albums include those where the artist only features.
                var artists = Contents(s, DataType.Artist, "-1", 2, 2);
                Assert.Equal(new[] { "Old Pine Band", "The Quiet Hours" }, Values(artists));
                Assert.Equal(4, artists.Value<int>("count"));
                var mira = Contents(s, DataType.Artist, "2");
                Assert.Equal(new[] { "Blue Room Sessions (2011)", "Signal Bloom (2018)" }, Values(mira));
                // An artist's album ids join artist and album as "artist;album", and the second
                // part is what ArtistAlbum browses.
                Assert.Equal(new[] { "2;3", "2;4" }, Values(mira, "ID"));
                Assert.Equal(new[] { "Static Garden" }, Values(Contents(s, DataType.ArtistAlbum, "2;4")));

                var years = Contents(s, DataType.Year, "-1");
                Assert.Equal(new[] { "1975", "1999", "2003", "2011", "2018" }, Values(years));
                // A year's id is the year itself.
                Assert.Equal(new[] { "Blue Room Sessions (2011)" }, Values(Contents(s, DataType.Year, "2011")));
            });
        }

        [Fact]
        public void BrowsesRatingsAndClassifications()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var ratings = Contents(s, DataType.Rating, "-1");
                Assert.Equal(12, ratings.Value<int>("count"));
                // Ratings run from the highest, 5.0 stars, down to Unrated as the twelfth node,
                // each with its track count.
                Assert.Equal(new[] { "5.0 stars", "Tracks: 2" }, new[] { ratings["d"][0].Value<string>("Title"), ratings["d"][0].Value<string>("Artist") });
                Assert.Equal(new[] { "Unrated", "Tracks: 2" }, new[] { ratings["d"][11].Value<string>("Title"), ratings["d"][11].Value<string>("Artist") });
                // Rating node ids are taken from the reply and browsed for their tracks.
                Assert.Equal(new[] { "Blue Room", "The Long Way Home" }, Values(Contents(s, DataType.Rating, ratings["d"][0].Value<string>("ID"))));
                Assert.Equal(new[] { "Low Tide", "Old Pine Reel" }, Values(Contents(s, DataType.Rating, ratings["d"][11].Value<string>("ID"))));

                var lists = Contents(s, DataType.Classification, "-1");
                Assert.Equal(new[] { "Moods", "Occasions", "Tempos", "Qualities" }, Values(lists));
                Assert.Equal(new[] { "Moods: 4", "Occasions: 4", "Tempos: 3", "Qualities: 3" }, Values(lists, "Artist"));
                // Each classification node's DataType tells which type to browse for its values.
                Assert.Equal(new[] { (int)DataType.Mood, (int)DataType.Occasion, (int)DataType.Tempo, (int)DataType.Quality },
                    lists["d"].Select(n => n.Value<int>("DataType")));

                // "Calm; Melancholic" counts for both values.
                var moods = Contents(s, DataType.Mood, "-1");
                Assert.Equal(new[] { "Calm", "Happy", "Melancholic", "Energetic" }, Values(moods));
                Assert.Equal(new[] { "Tracks: 5", "Tracks: 4", "Tracks: 3", "Tracks: 4" }, Values(moods, "Album"));
                // A mood's id is its text, not a number; start 1 with count 2 skips the first of
                // its 3 tracks.
                var melancholic = Contents(s, DataType.Mood, "Melancholic", 2, 1);
                Assert.Equal(new[] { "Empty Motel", "Low Tide" }, Values(melancholic));
                Assert.Equal(3, melancholic.Value<int>("count"));
                Assert.Equal(new[] { "Morning", "Night", "Party", "Road trip" }, Values(Contents(s, DataType.Occasion, "-1")));
                // Tempos and qualities do not come in alphabetical order, unlike occasions.
                Assert.Equal(new[] { "Slow", "Moderate", "Fast" }, Values(Contents(s, DataType.Tempo, "-1")));
                Assert.Equal(new[] { "Average", "Good", "Excellent" }, Values(Contents(s, DataType.Quality, "-1")));
                Assert.Equal(new[] { "Headlights", "River Bend", "The Long Way Home" }, Values(Contents(s, DataType.Occasion, "Road trip")));
            });
        }

        [Fact]
        public void BrowsesPlaylistsAndFoldersAndPlaysAPlaylist()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var root = Contents(s, DataType.Playlist, "-1");
                Assert.Equal(new[] { "Favourites", "Recently Added", "Road Trip" }, Values(root));
                // Each playlist's track count sits in its Album field; "Recently Added" holds
                // none.
                Assert.Equal(new[] { "Tracks: 4", "Tracks: 0", "Tracks: 1" }, Values(root, "Album"));

                // "Road Trip": two child playlists, then its own track; then a page from the second on.
                var roadTrip = Contents(s, DataType.Playlist, "2");
                Assert.Equal(new[] { "Morning Drive", "Night Drive", "Salt and Iron" }, Values(roadTrip));
                // DataType 2 marks the two child playlists and 0 the track, so a client knows
                // which items to browse further.
                Assert.Equal(new[] { 2, 2, 0 }, roadTrip["d"].Select(n => n.Value<int>("DataType")));
                Assert.Equal("3:53", roadTrip["d"][2].Value<string>("Length"));
                var page = Contents(s, DataType.Playlist, "2", 2, 1);
                Assert.Equal(new[] { "Night Drive", "Salt and Iron" }, Values(page));
                Assert.Equal(3, page.Value<int>("count"));

                Assert.Equal(new[] { "Electronic", "Folk", "Jazz", "Rock" }, Values(Contents(s, DataType.Folder, "-1")));
                // Folder 2 holds two album folders; browsing one of those, folder 3, gives its
                // tracks, paged like any list.
                var rock = Contents(s, DataType.Folder, "2");
                Assert.Equal(new[] { "Harbor Lights", "Night Roads" }, Values(rock));
                Assert.Equal(2, rock.Value<int>("count"));
                var nightRoads = Contents(s, DataType.Folder, "3", 2, 1);
                Assert.Equal(new[] { "Empty Motel", "The Long Way Home" }, Values(nightRoads));
                Assert.Equal(3, nightRoads.Value<int>("count"));

                // "Favourites" (songs 3, 7, 11, 4) played now.
                var play = s.Request(new JObject { ["c"] = (int)Commands.PlayLibraryNode, ["a"] = new JArray("2", "1"), ["j"] = new JObject() });
                Assert.Equal("Playing 4 tracks.", play.Value<string>("m"));
                var status = (JObject)s.Send(Commands.GetStatus)["ns"];
                // "l" is the length of the new play list and "cid" the id of its first song.
                Assert.Equal(4, status.Value<int>("l"));
                Assert.Equal(3, status.Value<int>("cid"));
            });
        }

        [Fact]
        public void SearchesByTextAndTags()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                // The match ignores case and the order of results is not fixed, so titles are
                // sorted before comparing.
                Assert.Equal(new[] { "Headlights", "Lighthouse" }, Values(Search(s, SearchType.Tracks, new JObject { ["title"] = "light" })).OrderBy(t => t));
                var rated = Search(s, SearchType.Tracks, new JObject { ["ratingLarger"] = "90" });
                // The two tracks matched are the ones listed under 5.0 stars above.
                Assert.Equal(new[] { "Blue Room", "The Long Way Home" }, Values(rated));
                Assert.Equal(2, rated.Value<int>("count"));
                Assert.Equal(new[] { "Blue Room Sessions (2011)" }, Values(Search(s, SearchType.Albums, new JObject { ["album"] = "room" })));
                Assert.Equal(new[] { "Blue Room", "Autumn Stairs", "Quiet Coffee" }, Values(Search(s, SearchType.Tracks, new JObject { ["albumartist"] = "mira" })));
                var artists = Search(s, SearchType.Artists, new JObject { ["artist"] = "the" });
                Assert.Equal(new[] { "The Quiet Hours" }, Values(artists));
                Assert.Equal(1, artists.Value<int>("count"));
                // Every genre with an "o" in its name matches, which leaves out Jazz.
                Assert.Equal(new[] { "Electronic", "Folk", "Rock" }, Values(Search(s, SearchType.Genres, new JObject { ["genreName"] = "o" })));
                Assert.Equal(new[] { "Electronic", "Folk", "Harbor Lights", "Night Roads", "Rock" },
                    Values(Search(s, SearchType.Folders, new JObject { ["query"] = "o" })));

                // Everything: genres, artists, albums, tracks and folders as one list; a page across three of them.
                var all = Search(s, SearchType.Everything, new JObject { ["query"] = "o" });
                // The total is the sum of the type counts below: 3 + 3 + 5 + 10 + 5 = 26.
                Assert.Equal(26, all.Value<int>("count"));
                Assert.Equal(new[] { 3, 3, 5, 10, 5 }, new[] { DataType.Genre, DataType.Artist, DataType.Album, DataType.Song, DataType.Folder }
                    .Select(t => all["d"].Count(n => n.Value<int>("DataType") == (int)t)));
                var page = Search(s, SearchType.Everything, new JObject { ["query"] = "o" }, 7, 1);
                // A page of 7 from index 1 is the same slice of the combined list, even though it
                // spans three types, and "count" stays 26.
                Assert.Equal(Values(all).Skip(1).Take(7), Values(page));
                Assert.Equal(Enumerable.Range(1, 7), page["d"].Select(n => n.Value<int>("Index")));
                Assert.Equal(26, page.Value<int>("count"));

                var bad = Search(s, SearchType.Tracks, new JObject { ["ratingLarger"] = "abc" });
                // A rating filter that is not a number fails with status 1 and names the bad value
                // in "e".
                Assert.Equal(1, bad.Value<int>("s"));
                Assert.Equal("Invalid numeric search argument: abc", bad.Value<string>("e"));
            });
        }

        [Fact]
        public void ListsPlaylistsListsAndTrackDetails()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var playlists = s.Send(Commands.GetPlaylists);
                Assert.Equal(new[] { "Favourites", "Morning Drive", "Night Drive" }, Values(playlists));
                // Only these three playlists are listed, with ids 1, 3 and 4.
                Assert.Equal(new[] { "1", "3", "4" }, Values(playlists, "ID"));

                // Each entry joins a list number and a value with "µ"; 14 is the 4 + 4 + 3 + 3
                // values of the four classifications.
                var lists = s.Send(Commands.GetListsFromDB)["d"].Values<string>().ToArray();
                Assert.Equal(14, lists.Length);
                Assert.Equal(new[] { "1µSlow", "1µModerate", "1µFast", "2µCalm" }, lists.Take(4));
                Assert.Equal("4µExcellent", lists.Last());

                // Each row holds its key at position 0 and its shown value at position 2.
                var details = s.Send(Commands.GetTrackDetails, 1)["d"].ToDictionary(r => r.Value<string>(0), r => r.Value<string>(2));
                Assert.Equal("Headlights", details["title"]);
                Assert.Equal("Night Roads", details["album"]);
                Assert.Equal("4.0 stars", details["rating"]);
                Assert.Equal("1999-01-01", details["date"]);
                Assert.Equal("00:03:34", details["songLength"]);
                // File sizes are bytes divided by 1024 × 1024, with two decimals.
                Assert.Equal("8.16 MB", details["fileLength"]);
                Assert.Equal("/Music/Rock/Night Roads/01 Headlights.mp3", details["path"]);
                // The track id is not among the details.
                Assert.False(details.ContainsKey("id"));
            });
        }

        [Fact]
        public void ReadsALibraryWithoutYearsAndAFileOver2GiB()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                // With every year set to -1, the Years node has an empty summary instead of a
                // range.
                Assert.Equal("", s.Send(Commands.GetRootLibraryNodes)["d"].Single(n => n.Value<string>("Title") == "Years").Value<string>("Artist"));
                var details = s.Send(Commands.GetTrackDetails, 1)["d"].ToDictionary(r => r.Value<string>(0), r => r.Value<string>(2));
                // 3000000000 bytes is more than an int holds; 3000000000 / 1048576 gives 2861.02
                // MB, formatted with "n2" in the current culture, as the server's value must be.
                Assert.Equal((3000000000 / (1024.0 * 1024.0)).ToString("n2") + " MB", details["fileLength"]);
            }, changes: "UPDATE Songs SET Year = -1; UPDATE Songs SET FileLength = 3000000000 WHERE ID = 1;");
        }

        [Fact]
        public void SetsRatingsOfTheGivenAndThePlayingTrack()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                // Reads the "rating" row from a track's details.
                string Rating(int id) => s.Send(Commands.GetTrackDetails, id)["d"].First(r => r.Value<string>(0) == "rating").Value<string>(2);
                s.Send(Commands.SetRating, 30, 2);
                // 30 shows as 1.5 stars and 20 further down as 1.0, so stars are the value divided
                // by 20.
                Assert.Equal("1.5 stars", Rating(2));
                Assert.Equal(new[] { "Empty Motel" }, Values(Contents(s, DataType.Rating, "31")));

                // Type 0 is a track, so this plays track 9, and the wait makes sure it is the
                // current one before rating.
                s.Request(new JObject { ["c"] = (int)Commands.PlayLibraryNode, ["a"] = new JArray("0", "9"), ["j"] = new JObject() });
                ServerProcess.WaitFor(() => s.Send(Commands.GetStatus)["ns"].Value<int?>("cid") == 9, 10);
                // Without a track id the rating goes to the playing track, track 9, and leaves
                // track 6 unrated.
                s.Send(Commands.SetRating, 20);
                Assert.Equal("1.0 stars", Rating(9));
                Assert.Equal("Not rated", Rating(6));
            });
        }

        [Fact]
        public void SendsLyrics()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                // Lyrics keep their line breaks, and a track without lyrics gives an empty string.
                Assert.Equal("Headlights on the open road\nNothing here but you and me", s.Send(Commands.GetLyrics, 1).Value<string>("d"));
                Assert.Equal("", s.Send(Commands.GetLyrics, 2).Value<string>("d"));
            });
        }

        [Fact]
        public void SendsAlbumArtByHash()
        {
            MediaMonkeyProcess.WithServer(s =>
            {
                var albums = Contents(s, DataType.Album, "-1")["d"];
                var hash = albums.First(n => n.Value<string>("Title") == "Night Roads (1999)").Value<string>("ArtHash");
                // An album with no art carries no ArtHash.
                Assert.Null(albums.First(n => n.Value<string>("Title") == "Signal Bloom (2018)")["ArtHash"]?.Value<string>());
                // Requests art by hash with any extra flags, checks the reply echoes the hash in
                // "guid", then decodes the base64 image and returns its size.
                Size Art(params string[] args)
                {
                    var reply = s.Send(Commands.GetAlbumArtAsBytes, new object[] { hash, 1 }.Concat(args).ToArray());
                    Assert.Equal(hash, reply.Value<string>("guid"));
                    using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(reply.Value<string>("d")))))
                        return image.Size;
                }
                Assert.Equal(new Size(100, 100), Art());
                Assert.Equal(new Size(70, 70), Art("isList"));
                // A custom width of 50 and height of 40 yields 40 by 40.
                Assert.Equal(new Size(40, 40), Art("isCustom", "cw50", "ch40"));
                // An unknown hash yields the string "null" rather than an image.
                Assert.Equal("null", s.Send(Commands.GetAlbumArtAsBytes, "123", 1).Value<string>("d"));

                // A second server with SendArt turned off; it is waited on until its status is 0
                // before asking.
                using (var noArt = new ServerProcess(new JObject { ["SendArt"] = false }))
                {
                    ServerProcess.WaitFor(() => noArt.Send(Commands.GetStatus).Value<int>("s") == 0, 60);
                    Assert.Null(Contents(noArt, DataType.Album, "-1")["d"][0]["ArtHash"]?.Value<string>());
                    // Even a hash known to the first server is refused here.
                    Assert.Equal("null", noArt.Send(Commands.GetAlbumArtAsBytes, hash, 1).Value<string>("d"));
                }
            });
        }

        /// <summary>
        /// The two public calls that no command uses, in this process, against the nodes the server sends.
        /// </summary>
        [Fact]
        public void LibraryCallsGiveTheNodesOfTheCommands()
        {
            // This test's temporary config home is used only while MMRS is constructed, and the
            // old XDG_CONFIG_HOME is put back right after.
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mmr-" + Guid.NewGuid().ToString("N"))).FullName;
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            MediaMonkeyProcess.WithServer(s =>
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                var mmrs = MMRS.Instance ?? new MMRS();
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                // Connects this process's controller to the player WithServer started, so the
                // library reads the same data the server sends.
                mmrs.Controller.LookForMediaMonkey().Wait();
                var library = mmrs.Controller.Library;

                var json = library.GetJsonContents(new LibraryData { Type = DataType.Folder, Id = "2" }, 0, 0).Result;
                Assert.Equal(2, json.Value<int>("count"));
                // GetJsonContents gives the same ids the command sends, under "items".
                Assert.Equal(Values(Contents(s, DataType.Folder, "2"), "ID"), json["items"].Select(n => n.Value<string>("ID")));

                // Flatten expands folders and playlists down to songs, in the order their contents
                // are listed.
                var flat = PlaySelectedNode.Flatten(library, new[]
                {
                    new PlaySelectedNode { Type = DataType.Folder, Id = "2" }, new PlaySelectedNode { Type = DataType.Playlist, Id = "2" }
                }).Result;
                Assert.All(flat, n => Assert.Equal(DataType.Song, n.Type));
                // Folder 2 expands to folders 4 and 3 (4, 5, 6 and 1, 2, 3), then playlist 2 to
                // its child playlists 3 and 4 (4, 8, 13 and 1, 2, 10) and its own track 5;
                // repeated ids stay.
                Assert.Equal(new[] { "4", "5", "6", "1", "2", "3", "4", "8", "13", "1", "2", "10", "5" }, flat.Select(n => n.Id));
                var viaCommands = Values(Contents(s, DataType.Folder, "4"), "ID").Concat(Values(Contents(s, DataType.Folder, "3"), "ID"))
                    .Concat(Values(Contents(s, DataType.Playlist, "3"), "ID")).Concat(Values(Contents(s, DataType.Playlist, "4"), "ID")).Concat(new[] { "5" });
                Assert.Equal(viaCommands, flat.Select(n => n.Id));
            });
        }
    }
}

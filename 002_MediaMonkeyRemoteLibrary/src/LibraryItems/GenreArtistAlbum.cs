/*
 * GenreArtistAlbum serves the level below a genre and an artist, using IDs made of
 * semicolon-separated parts. "genreId;artistId" lists albums, and "genreId;artistId;albumId" lists
 * that album's songs. Albums are found through songs that are linked to the genre in GenresSongs
 * and whose AlbumArtist equals the artist's name. Each album node gets the three-part ID, so
 * opening it reaches the song branch. With folder data on, SetCounts fills each album's track
 * count within the genre and artist; with art on, hashes come from Album.FetchArtHash using the
 * third part as album ID.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class GenreArtistAlbum : LibraryItemBase
    {
        public GenreArtistAlbum(Controller c) : base(c, DataType.GenreArtistAlbum)
        {
        }

        public static LibraryNode Create(JArray w, MM5Database db, string genreId, string artistId)
        {
            // Columns are read by position as ID, Artist, Album and Year, and the track number is
            // null, so Album stays blank until SetCounts runs. For genre "5", artist "12" and
            // album row "40", the node ID becomes "5;12;40".
            return Album.Create(w.Value<string>(3), w.Value<string>(2), w.Value<string>(1), null, genreId + ";" + artistId + ";" + w.Value<string>(0), DataType.GenreArtistAlbum);
        }

        private async Task SetCounts(LibraryNode node)
        {
            // The node's own three-part ID gives genre, artist and album. Only songs of that album
            // that are in the genre and have the artist as AlbumArtist are counted, so the result
            // can be smaller than the album's full track total.
            var ids = node.ID.Split(';');
            node.Album = "Tracks: " + (await Db.Count(
                "SELECT COUNT(1) FROM Songs, GenresSongs, Artists WHERE Songs.IDAlbum = '" + DbHelper.EscapeQuery(ids[2]) + "'" +
                " AND GenresSongs.IDSong = Songs.ID AND GenresSongs.IDGenre='" + DbHelper.EscapeQuery(ids[0]) + "'" +
                " AND Artists.ID = '" + DbHelper.EscapeQuery(ids[1]) + "'" +
                " AND Songs.AlbumArtist = Artists.Artist")).ToString();
        }

        public override async Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // ids[0] and ids[1] are always read, so parentId needs at least two parts. Exactly two
            // parts selects the album branch; otherwise ids[2] is the album ID.
            var ids = parentId.Split(';');
            string genreId = ids[0];
            string artistId = ids[1];
            if (ids.Length == 2)
            {
                // The subquery keeps only albums having a song in this genre whose album artist is
                // this artist's name. Results are ordered by album name and paged by AddExtras.
                var nodes = await Db.Query(
                    "SELECT ID, Artist, Album, Year, Tracks FROM Albums WHERE ID IN " +
                        "(SELECT Songs.IDAlbum FROM Songs, GenresSongs, Artists " +
                            "WHERE GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "'" +
                            " AND Songs.ID=GenresSongs.IDSong" +
                            " AND Artists.ID = '" + DbHelper.EscapeQuery(artistId) + "'" +
                            " AND Songs.AlbumArtist = Artists.Artist) ORDER BY Album" + DbHelper.AddExtras(offset, limit), w => Create(w, Db, genreId, artistId));
                if (SendFolderData)
                {
                    // Counts are awaited one node at a time, one query each, and the total time is
                    // logged at debug level.
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    foreach (var node in nodes)
                    {
                        await SetCounts(node);
                    }
                    logger.Debug($"Time spent fetching counts for {nodes.Length:n0} nodes: {timer.ElapsedMilliseconds:n3} ms");
                }
                if (MMRS.Instance.Settings.SendArt)
                {
                    // The third part of each node ID is its album ID, given in the same order as
                    // nodes so FetchArtHash can pair them.
                    await Album.FetchArtHash(nodes, nodes.Select(p => p.ID.Split(';')[2]));
                }
                return nodes;
            }
            var albumid = ids[2];
            // The song branch applies the same genre and artist conditions to one album. Songs are
            // ordered by disc and then integer track number, and each positional row goes to
            // Song.Create.
            return await Db.Query<LibraryNode>(
                    "SELECT Songs.SongTitle, Songs.Album, Songs.AlbumArtist, Songs.Artist, Songs.SongLength, Songs.Rating," +
                        " Songs.ID FROM Songs, GenresSongs, " +
                        "Artists WHERE Songs.IDAlbum = '" + DbHelper.EscapeQuery(albumid) + "'" +
                        " AND GenresSongs.IDSong = Songs.ID AND GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "'" +
                        " AND Artists.ID = '" + DbHelper.EscapeQuery(artistId) + "'" +
                        " AND Songs.AlbumArtist = Artists.Artist ORDER BY DiscNumber, CAST(TrackNumber as INTEGER)" + DbHelper.AddExtras(offset, limit), Song.Create);
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            var ids = parentId.Split(';');
            string genreId = ids[0];
            string artistId = ids[1];
            if (ids.Length == 2)
            {
                // Uses the same filters as the album branch of GetItems, counting the matching
                // albums instead of selecting them.
                return Db.Count(
                    "SELECT COUNT(1) FROM Albums WHERE ID IN " +
                        "(SELECT Songs.IDAlbum FROM Songs, GenresSongs, Artists " +
                            "WHERE GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "'" +
                            " AND Songs.ID=GenresSongs.IDSong" +
                            " AND Artists.ID = '" + DbHelper.EscapeQuery(artistId) + "'" +
                            " AND Songs.AlbumArtist = Artists.Artist) ORDER BY Album");
            }
            var albumid = ids[2];
            // Uses the same filters as the song branch of GetItems, counting the songs.
            return Db.Count(
                "SELECT COUNT(1) FROM Songs, GenresSongs, Artists WHERE Songs.IDAlbum = '" + DbHelper.EscapeQuery(albumid) + "'" +
                " AND GenresSongs.IDSong = Songs.ID AND GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "'" +
                " AND Artists.ID = '" + DbHelper.EscapeQuery(artistId) + "'" +
                " AND Songs.AlbumArtist = Artists.Artist ORDER BY DiscNumber, CAST(TrackNumber as INTEGER)");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // ids[2] is always read, so this expects the three-part album ID. The query returns
            // every Songs column for the songs GetItems lists there, in the same disc and track
            // order.
            var ids = parentId.Split(';');
            string genreId = ids[0];
            string artistId = ids[1];
            string albumid = ids[2];
            return Task.FromResult("SELECT Songs.* FROM Songs, GenresSongs, " +
                        "Artists WHERE Songs.IDAlbum = '" + DbHelper.EscapeQuery(albumid) + "'" +
                        " AND GenresSongs.IDSong = Songs.ID AND GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "'" +
                        " AND Artists.ID = '" + DbHelper.EscapeQuery(artistId) + "'" +
                        " AND Songs.AlbumArtist = Artists.Artist ORDER BY DiscNumber, CAST(TrackNumber as INTEGER)");
        }
    }
}

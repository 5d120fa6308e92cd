/*
 * Library item for album artists within a genre. A bare genre ID lists the artists whose names
 * appear as AlbumArtist on that genre's songs. A composite "genreId;artistId" is passed on to
 * GenreArtistAlbum. Create turns a query row into such a composite node, and GetSongQuery splits
 * it back into its two parts.
 */
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class GenreArtist : LibraryItemBase
    {
        public GenreArtist(Controller c) : base(c, DataType.GenreArtist) { }

        public static async Task<LibraryNode> Create(JArray w, MM5Database db, string genreId)
        {
            // Row column 0 is the artist ID and column 1 the name, following the SELECT order in
            // GetItems. For example, genre "12" with row ["34","Beatles"] gives ID "12;34".
            var node = new LibraryNode
            {
                Title = w.Value<string>(1),
                DataType = DataType.GenreArtist,
                ID = genreId + ";" + w.Value<string>(0)
            };

            // When folder data is on, each node costs one more COUNT query.
            if (MMRS.Instance.Settings.SendFolderData)
            {
                // Albums are counted by matching Songs.AlbumArtist to the node's title text, not
                // to the artist ID.
                node.Album = "Albums: " + (await db.Count("SELECT COUNT(DISTINCT IDAlbum) FROM Songs WHERE ID IN ( SELECT Songs.ID FROM Songs, GenresSongs " +
                                                          " WHERE GenresSongs.IDGenre='" + DbHelper.EscapeQuery(genreId) + "' " +
                                                          " AND Songs.ID=GenresSongs.IDSong " +
                                                          " AND Songs.AlbumArtist = '" + DbHelper.EscapeQuery(node.Title) + "')"));
            }
            return node;
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            string[] parts = parentId.Split(';');
            if (parts.Length == 1)
            {
                // The sort skips a leading "the ": for "The Beatles", substr(Artist, 4) gives "
                // Beatles" and trim gives "Beatles". SQLite LIKE ignores ASCII case.
                return Db.Query<LibraryNode>("SELECT DISTINCT ID, Artist, Albums FROM Artists WHERE Artist IN (SELECT DISTINCT Songs.AlbumArtist FROM Songs, GenresSongs WHERE GenresSongs.IDGenre='" + DbHelper.EscapeQuery(parentId) + "' AND Songs.ID=GenresSongs.IDSong) " +
                    "ORDER BY case when Artist like \"the %\" then trim(substr(Artist, 4)) else Artist end" + DbHelper.AddExtras(offset, limit), (JArray w) =>
                {
                    // Blocks on Create through .Result for each row inside the row callback.
                    return Create(w, Db, parts[0]).Result;
                });
            }
            // Any ID with more than one part is forwarded; the count below does the same.
            return C.Library.GetContents(DataType.GenreArtistAlbum, parentId, offset, limit);
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            string[] parts = parentId.Split(';');
            if (parts.Length == 1)
            {
                return Db.Count("SELECT COUNT(DISTINCT ID) FROM Artists WHERE Artist IN (SELECT DISTINCT Songs.AlbumArtist FROM Songs, GenresSongs WHERE GenresSongs.IDGenre='" + DbHelper.EscapeQuery(parentId) + "' AND Songs.ID=GenresSongs.IDSong)");
            }
            return C.Library.GetContentCount(DataType.GenreArtistAlbum, parentId);
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            string[] parts = parentId.Split(';');
            string genreid = parts[0];
            // Needs a composite ID: a bare genre ID has no second part, and this index throws.
            string artistid = parts[1];
            // The CAST sorts tracks as numbers, so "10" comes after "9".
            return Task.FromResult(
                $"SELECT Songs.* FROM Songs, GenresSongs WHERE GenresSongs.IDGenre='{DbHelper.EscapeQuery(genreid)}' AND Songs.ID=GenresSongs.IDSong"
                + $" AND Songs.AlbumArtist = (SELECT Artist FROM Artists WHERE ID = '{DbHelper.EscapeQuery(artistid)}') "
                + " ORDER BY Album, DiscNumber, CAST(TrackNumber as INTEGER)"
            );
        }
    }
}

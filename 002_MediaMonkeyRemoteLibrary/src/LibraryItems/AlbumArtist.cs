/*
 * Serves the album-artist branch of the library browser from the MediaMonkey 5 database. The root
 * node has ID "-1", and its children are artists that have at least one row in the ArtistsAlbums
 * link table. A child artist's ID leads to that artist's albums through the same table. Item
 * lists, counts and song queries each branch on whether the parent is the root, so GetItems and
 * GetItemCount must stay in step.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class AlbumArtist : LibraryItemBase
    {
        public AlbumArtist(Controller c) : base(c, DataType.AlbumArtist) { }

        /// <summary>
        /// The summary line shows the number of distinct linked artists, taken from the same count
        /// used for paging the root.
        /// </summary>
        public async override Task<LibraryNode> GetRootNode()
        {
            return new LibraryNode()
            {
                Title = "Album artists",
                ID = "-1",
                DataType = DataType.AlbumArtist,
                Artist = FormatOrEmpty("Artists: ", await GetItemCount("-1"))
            };
        }

        /// <summary>
        /// Maps a row from the root query into a node, putting the album count in Artist as a
        /// subtitle; for example, Albums = "3" gives "Albums: 3".
        /// </summary>
        public static LibraryNode Create(JObject w)
        {
            return new LibraryNode
            {
                    Title = w.Value<string>("Artist"),
                    Artist = "Albums: " + w.Value<string>("Albums"),
                    ID = w.Value<string>("ID"),
                    DataType = DataType.AlbumArtist
            };
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                // The sort drops a leading "the ", so "The Beatles" sorts as "Beatles". DISTINCT
                // removes the repeats that the join produces when an artist has several albums.
                return Db.QueryRaw(
                    "SELECT DISTINCT Artists.ID as ID, Artist, Albums FROM Artists, ArtistsAlbums WHERE Artists.ID=ArtistsAlbums.IDArtist ORDER BY case when Artist like \"the %\" then trim(substr(Artist, 4)) else Artist end" +
                    DbHelper.AddExtras(offset, limit),
                    new[] {"ID", "Artist", "Albums"}, Create);
            }

            return Album.GetAlbums(Db,
                "ID IN (SELECT IDAlbum FROM ArtistsAlbums WHERE IDArtist = '" + DbHelper.EscapeQuery(parentId) + "')",
                offset, limit);
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                // Counts only artists present in ArtistsAlbums, matching the rows GetItems returns
                // at the root.
                return Db.Count("SELECT COUNT(DISTINCT IDArtist) FROM ArtistsAlbums");
            }
            else
            {
                return Album.GetAlbumCount(Db,
                    "ID IN (SELECT IDAlbum FROM ArtistsAlbums WHERE IDArtist = '" + DbHelper.EscapeQuery(parentId) + "')");
            }
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Songs are matched by the artist's name text, so the subquery first turns the artist
            // ID into its name.
            return Task.FromResult(GetSongQueryFromWhere("Artist = (SELECT Artist FROM Artists WHERE ID = '" + DbHelper.EscapeQuery(parentId) + "')"));
        }
    }
}

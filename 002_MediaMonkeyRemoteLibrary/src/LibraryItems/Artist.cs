/*
 * Serves the artist branch of the library browser. At the root ("-1") it lists rows from the
 * Artists table that have tracks, sorted without a leading "the ". Below the root it hands the
 * artist ID to the library's ArtistAlbum handler, so an artist's children are album nodes.
 * GetArtists and GetArtistCount are static and apply the same Tracks > 0 filter, so paging totals
 * agree with the listed rows.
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
    public class Artist : LibraryItemBase
    {
        public Artist(Controller c) : base(c, DataType.Artist) { }

        public async override Task<LibraryNode> GetRootNode()
        {
            return new LibraryNode
            {
                Title = "Artists",
                ID = "-1",
                DataType = DataType.Artist,
                Artist = FormatOrEmpty("Artists: ", await GetItemCount("-1"))
            };
        }

        /// <summary>
        /// Row fields become display text; for example, Albums = 2 and Tracks = 15 give Artist
        /// "Albums: 2" and Album "Tracks: 15".
        /// </summary>
        public static LibraryNode Create(JObject w)
        {
            return new LibraryNode
            {
                Title = w.Value<string>("Artist"),
                Artist = "Albums: " + w.Value<string>("Albums"),
                Album = "Tracks: " + w.Value<string>("Tracks"),
                ID = w.Value<string>("ID"),
                DataType = DataType.Artist
            };
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // Non-root IDs are passed unchanged to the ArtistAlbum handler, which reads an ID
            // without ';' as an artist and lists that artist's albums.
            return parentId == "-1" ? GetArtists(Db, "", offset, limit) : C.Library.GetContents(DataType.ArtistAlbum, parentId, offset, limit, additionalData);
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            return parentId == "-1" ? GetArtistCount(Db, "") : C.Library.GetContentCount(DataType.ArtistAlbum, parentId, null);
        }

        /// <summary>
        /// An empty where becomes just the Tracks &gt; 0 filter, and any other condition is joined
        /// to it with AND, so callers pass a bare condition without the WHERE keyword.
        /// </summary>
        public static Task<LibraryNode[]> GetArtists(MM5Database db, string where, int offset, int limit)
        {
            if (string.IsNullOrEmpty(where))
                where = "Tracks > 0";
            else
                where += " AND Tracks > 0";
            return db.QuerySelect(
                "Artists",
                new[] { "ID", "Artist", "Albums", "Tracks" },
                where,
                "case when Artist like \"the %\" then trim(substr(Artist, 4)) else Artist end",
                offset, limit, Create);
        }

        /// <summary>
        /// Uses the same filter rule as GetArtists, so the count matches the rows that can be paged
        /// through.
        /// </summary>
        public static Task<int> GetArtistCount(MM5Database db, string where)
        {
            if (string.IsNullOrEmpty(where))
                where = "Tracks > 0";
            else
                where += " AND Tracks > 0";
            return db.Count("SELECT COUNT(DISTINCT ID) FROM Artists " + DbHelper.AddWhere(where));
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Orders by artist without a leading "the ", then album, disc and numeric track
            // number; the CAST makes track "10" come after "9".
            return Task.FromResult(
                "SELECT Songs.* FROM Songs, Artists WHERE Artists.ID = '" + DbHelper.EscapeQuery(parentId) + "' AND Songs.Artist = Artists.Artist ORDER BY case when Songs.Artist like \"the %\" then trim(substr(Songs.Artist, 4)) else Songs.Artist end, Album, DiscNumber, CAST(TrackNumber as INTEGER)");
        }
    }
}

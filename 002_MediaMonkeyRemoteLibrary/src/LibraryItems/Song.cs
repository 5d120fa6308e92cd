/*
 * Maps song rows to library nodes and provides song queries used by other browsing classes. Create
 * reads either named fields or positions in DefaultFields order, so the field lists and the
 * positional indexes must stay aligned. A song's own ID is treated as a parent that holds just
 * that song. GetSongs sends its built SQL to a MediaMonkey 5 helper, while GetSongCount goes
 * through the database object.
 */
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Song : LibraryItemBase
    {
        public Song(Controller c) : base(c, DataType.Song) { }

        /// <summary>
        /// Column list for positional queries; its order fixes the indexes read by Create(JArray).
        /// </summary>
        public static string DefaultFields = "SongTitle, Album, AlbumArtist, Artist, SongLength, Rating, ID";

        /// <summary>
        /// Same columns as DefaultFields, for queries that take their fields as a separate list.
        /// </summary>
        public static string[] DefaultFieldsArray =
            {"SongTitle", "Album", "AlbumArtist", "Artist", "SongLength", "Rating", "ID"};

        /// <summary>
        /// Reads fields by name; SongLength feeds both the raw NumericLength and the formatted
        /// Length.
        /// </summary>
        public static LibraryNode Create(JObject w)
        {
            return new LibraryNode
            {
                DataType = DataType.Song,
                Title = w.Value<string>("SongTitle"),
                Album = w.Value<string>("Album"),
                AlbumArtist = w.Value<string>("AlbumArtist"),
                Artist = w.Value<string>("Artist"),
                Length = LibraryNode.ParseTime(w.Value<int>("SongLength")),
                NumericLength = w.Value<int>("SongLength"),
                Rating = w.Value<int>("Rating"),
                ID = w.Value<string>("ID")
            };
        }

        /// <summary>
        /// Indexes 0 to 6 follow DefaultFields: title, album, album artist, artist, length, rating
        /// and ID.
        /// </summary>
        public static LibraryNode Create(JArray w)
        {
            return new LibraryNode
            {
                DataType = DataType.Song,
                Title = w.Value<string>(0),
                Album = w.Value<string>(1),
                AlbumArtist = w.Value<string>(2),
                Artist = w.Value<string>(3),
                NumericLength = w.Value<int>(4),
                Length = LibraryNode.ParseTime(w.Value<int>(4)),
                Rating = w.Value<int>(5),
                ID = w.Value<string>(6)
            };
        }

        public async override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // Rows are requested as JObject and then mapped with the named-field Create.
            return (await Db.QuerySelect<JObject>("Songs", DefaultFieldsArray, "ID = '" + DbHelper.EscapeQuery(parentId) + "'", "", offset, limit, null)).Select(Create).ToArray();
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            return Db.Count("SELECT COUNT(1) FROM Songs WHERE ID = '" + DbHelper.EscapeQuery(parentId) + "'");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            return Task.FromResult("SELECT * FROM Songs WHERE ID = '" + DbHelper.EscapeQuery(parentId) + "'");
        }

        /// <summary>
        /// The default order is by disc and then numeric track number.
        /// </summary>
        public static async Task<LibraryNode[]> GetSongs(string where, int offset, int limit, string orderby = "DiscNumber, CAST(TrackNumber as INTEGER)")
        {
            // Checks the where and order parts before they are joined into the query string.
            MM5Database.CheckQueryParts(where, orderby);
            string q = "SELECT * FROM Songs" + DbHelper.AddExtras(where, orderby, offset, limit);
            // JsonConvert.ToString turns the SQL into a quoted, escaped string literal for the
            // script call.
            return await MMRS.Instance.Controller.MM5Conn.Get<LibraryNode[]>("mmrHelper.library.querySongsAsync(" + JsonConvert.ToString(q) + ")");
        }

        public static Task<int> GetSongCount(MM5Database db, string where = "")
        {
            return db.Count("SELECT COUNT(1) FROM Songs " + DbHelper.AddWhere(where));
        }
    }
}

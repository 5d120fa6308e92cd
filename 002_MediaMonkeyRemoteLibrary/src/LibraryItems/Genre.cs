/*
 * Genre lists genres at the root "-1", ordered by name. Each genre node shows its usage count as
 * tracks and, when folder data is on, the number of distinct albums that have songs in that genre.
 * Opening a genre hands its ID to the controller's library as a GenreArtist parent, so the next
 * level is served by that type. Counts follow the same split. The song query matches songs by the
 * genre's name.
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
    public class Genre : LibraryItemBase
    {
        public Genre(Controller c) : base(c, DataType.Genre)
        {
        }

        /// <summary>
        /// The root's Artist field shows the number of genres, which costs one count query.
        /// </summary>
        public async override Task<LibraryNode> GetRootNode()
        {
            return new LibraryNode()
            {
                Title = "Genres",
                ID = "-1",
                DataType = DataType.Genre,
                Artist = FormatOrEmpty("Genres: ", await GetItemCount("-1")),
            };
        }

        /// <summary>
        /// w is a positional row of IDGenre, GenreName and UsageCount, in the order GetGenres
        /// selects them. count stays -1 when folder data is off, which leaves Artist empty.
        /// UsageCount is formatted with "n0", so 1234 shows as "1,234" under a culture that uses
        /// commas for grouping.
        /// </summary>
        public static async Task<LibraryNode> Create(JArray w, MM5Database db)
        {
            int count = -1;
            var id = w.Value<string>(0);
            if (MMRS.Instance.Settings.SendFolderData)
            {
                // This runs one extra count query for every genre row, joining songs to
                // GenresSongs and counting distinct album IDs.
                count = await db.Count("SELECT Count(DISTINCT Songs.IDAlbum) FROM Songs, GenresSongs WHERE GenresSongs.IDGenre=" + DbHelper.EscapeQuery(id)
                    + " AND Songs.ID=GenresSongs.IDSong");
            }
            return new LibraryNode()
            {
                Title = w.Value<string>(1),
                Artist = count == -1 ? "" : "Albums: " + count.ToString(),
                Album = "Tracks: " + w.Value<int>(2).ToString("n0"),
                ID = id,
                DataType = DataType.Genre,
            };
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return GetGenres(Db, offset: offset, limit: limit);
            }
            // Any other ID is a genre, and its contents are the GenreArtist level with this genre
            // ID as their parent.
            return C.Library.GetContents(DataType.GenreArtist, parentId, offset, limit);
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return GetGenreCount(Db);
            }
            return C.Library.GetContentCount(DataType.GenreArtist, parentId);
        }

        public static Task<LibraryNode[]> GetGenres(MM5Database db, string where = "", int offset = 0, int limit = 0)
        {
            // Offset and limit are appended by AddExtras. Each row's asynchronous Create is waited
            // on through Result, so the per-genre album count runs inside the row mapping.
            return db.Query<LibraryNode>("SELECT IDGenre, GenreName, UsageCount FROM Genres " + DbHelper.AddWhere(where) + " ORDER BY GenreName" + DbHelper.AddExtras(offset, limit), w => Create(w, db).Result);
        }

        public static Task<int> GetGenreCount(MM5Database db, string where = "")
        {
            return db.Count("SELECT COUNT(1) FROM Genres " + DbHelper.AddWhere(where));
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Songs are matched on the genre name, looked up from the ID by a subquery, and not on
            // the GenresSongs link table.
            return Task.FromResult(GetSongQueryFromWhere($"Genre = (SELECT GenreName FROM Genres WHERE IDGenre = '{DbHelper.EscapeQuery(parentId)}')"));
        }
    }
}

/*
 * Album turns MediaMonkey 5 album rows into library nodes. The root ID "-1" lists every album by
 * name, and any other ID is taken as an album ID whose songs are listed. Rows from the Albums
 * table go through Create, which puts the year into the title and the track count into the Album
 * field. When art sending is on, GetAlbums then fills ArtHash on the nodes that lack one, using
 * FetchArtHash and one grouped song query over the MM5 connection. Counts and song queries follow
 * the same split between "-1" and an album ID.
 */
using System.Collections.Generic;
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
    public class Album : LibraryItemBase
    {
        public Album(Controller c) : base(c, DataType.Album)
        {
        }

        /// <summary>
        /// The root's Artist field carries the album total from GetItemCount("-1"), so building the
        /// root costs one count query.
        /// </summary>
        public async override Task<LibraryNode> GetRootNode()
        {
            return new LibraryNode()
            {
                Title = "Albums",
                ID = "-1",
                DataType = DataType.Album,
                Artist = FormatOrEmpty("Albums: ", await GetItemCount("-1")),
            };
        }

        /// <summary>
        /// The year is used only when LibraryNode.ParseDate accepts yearString: a date in 1999 with
        /// album "X" gives Title "X (1999)", while an unparsable year leaves just "X". A blank
        /// trackNumber gives an empty Album field instead of "Tracks: ". dt lets GenreArtistAlbum
        /// reuse this layout for its own node type.
        /// </summary>
        public static LibraryNode Create(string yearString, string album, string artist, string trackNumber, string id, DataType dt = DataType.Album)
        {
            string year = "";
            if (LibraryNode.ParseDate(yearString, out System.DateTime dateTime))
            {
                year = dateTime.Year.ToString();
            }
            return new LibraryNode()
            {
                Title = album + (string.IsNullOrWhiteSpace(year) ? "" : " (" + year + ")"),
                Artist = artist,
                Album = string.IsNullOrWhiteSpace(trackNumber) ? "" : "Tracks: " + trackNumber,
                ID = id,
                DataType = dt,
            };
        }

        /// <summary>
        /// Nodes and IDs are paired by position through Zip, so the i-th ID must belong to the i-th
        /// node, and items past the shorter sequence are dropped. Only nodes whose ArtHash is blank
        /// are queried.
        /// </summary>
        public static async Task FetchArtHash(IList<LibraryNode> nodes, IEnumerable<string> albumIds)
        {
            //only query for nodes we need
            var fetch = nodes.Zip(albumIds, (a, b) => (node: a, id: b)).Where(p => string.IsNullOrWhiteSpace(p.node.ArtHash)).ToArray();
            // GROUP BY IDAlbum returns one song row per album, and that row's ArtHash stands for
            // the album's art.
            var query = $"SELECT * FROM Songs WHERE IDAlbum IN({string.Join(",", fetch.Select(p => p.id))}) GROUP BY IDAlbum";
            // Hashes are keyed by album ID so each fetched pair can look up its own; albums with
            // no returned row keep a blank ArtHash.
            var hashes = (await MMRS.Instance.Controller.MM5Conn.Get<LibraryNode[]>($"mmrHelper.library.querySongsAsync('{query}')")).ToDictionary(k => k.AlbumId, v => v.ArtHash);
            foreach (var item in fetch)
            {
                if (hashes.TryGetValue(item.id, out string s))
                {
                    item.node.ArtHash = s;
                }
            }
        }

        /// <summary>
        /// Reads the named columns Year, Album, Artist, Tracks and ID, which are the columns
        /// GetAlbums selects.
        /// </summary>
        public static LibraryNode Create(JObject w)
        {
            return Create(w.Value<string>("Year"), w.Value<string>("Album"), w.Value<string>("Artist"), w.Value<string>("Tracks"), w.Value<string>("ID"));
        }

        /// <summary>
        /// For an album ID, songs are sorted by disc and then by track number cast to an integer,
        /// so track "10" comes after "9" and not after "1".
        /// </summary>
        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return GetAlbums(Db, "", offset, limit);
            }
            return Song.GetSongs("IDAlbum='" + DbHelper.EscapeQuery(parentId) + "'", offset, limit, $"DiscNumber, CAST(TrackNumber as INTEGER)");
        }

        /// <summary>
        /// Mirrors the two branches of GetItems, so the count matches the listing for the same
        /// parentId.
        /// </summary>
        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return GetAlbumCount(Db);
            }
            return Song.GetSongCount(Db, "IDAlbum='" + DbHelper.EscapeQuery(parentId) + "'");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            return Task.FromResult(GetSongQueryFromWhere("IDAlbum = '" + DbHelper.EscapeQuery(parentId) + "'"));
        }

        public static async Task<LibraryNode[]> GetAlbums(MM5Database db, string where, int offset, int limit)
        {
            // Rows are ordered by album name and paged by offset and limit, so the art lookup
            // below covers only the returned page.
            var nodes = await db.QuerySelect<LibraryNode>("Albums", new string[] { "ID", "Artist", "Album", "Year", "Tracks" }, where, $"Album", offset, limit, Create);
            if (MMRS.Instance.Settings.SendArt)
            {
                await FetchArtHash(nodes, nodes.Select(p => p.ID));
            }
            return nodes;
        }

        public static Task<int> GetAlbumCount(MM5Database db, string where = "")
        {
            // The optional filter is appended through DbHelper.AddWhere; the default empty filter
            // is used for the root count.
            return db.Count("SELECT COUNT(1) FROM Albums " + DbHelper.AddWhere(where));
        }
    }
}

/*
 * Serves browsing by release year. Dividing the Year column by 10000 gives the year, and -1 means
 * no year, so year y covers stored values from y*10000 up to y*10000+10000. The root lists the
 * distinct years, and a year node's ID is the year itself, with the albums that have songs in that
 * range as its children. GetItems and GetItemCount both collect the album IDs first and then pass
 * them to Album as an ID IN list.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System.Threading.Tasks;
using System.Linq;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Year : LibraryItemBase
    {
        public Year(Controller c) : base(c, DataType.Year) { }

        public async override Task<LibraryNode> GetRootNode()
        {
            // Finds the span of years for the root summary; songs from 1985 and 2010 give "From
            // 1985 to 2010", and no dated songs give an empty summary.
            var years = await Db.Query(
                "SELECT DISTINCT Year/10000 FROM Songs WHERE Year != -1",
                p => p.Value<int>(0));
            return new LibraryNode
            {
                Title = "Years",
                ID = "-1",
                DataType = DataType.Year,
                Artist = years.Any() ? "From " + years.Min() + " to " + years.Max() : ""
            };
        }

        /// <summary>
        /// The node's ID and title are both the year text; album counts are added only when folder
        /// data is on.
        /// </summary>
        public async static Task<LibraryNode> Create(JArray w, MM5Database db)
        {
            var node = new LibraryNode
            {
                ID = w.Value<string>(0),
                Title = w.Value<string>(0),
                DataType = DataType.Year
            };
            if (MMRS.Instance.Settings.SendFolderData)
            {
                // Counts distinct albums within the year's range, skipping songs with no album
                // (-1); for example, year 2001 covers 20010000 to 20019999.
                var albums = await db.Count(string.Format("SELECT COUNT(*) FROM (SELECT DISTINCT IDAlbum FROM Songs WHERE IDAlbum != -1 AND Year >= {0} * 10000 AND Year < {0} * 10000 + 10000 ORDER BY Album ASC)", DbHelper.EscapeQuery(node.Title)));
                // Only a count of exactly one is singular, as in "1 album" but "4 albums".
                node.Artist = albums + " album" + (albums == 1 ? "" : "s");
            }

            return node;
        }

        public async override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                // Each year row becomes a node by waiting on Create, which can run one album-count
                // query per year.
                return await Db.Query(
                    "SELECT DISTINCT Year/10000 FROM Songs WHERE Year != -1 ORDER BY Year ASC" + DbHelper.AddExtras(offset, limit),
                    w => Create(w, Db).Result);
            }

            var albums = await Db.Query(
                string.Format("SELECT DISTINCT IDAlbum FROM Songs WHERE Year >= '{0}' * 10000 AND Year < '{0}' * 10000 + 10000 ORDER BY Album ASC", DbHelper.EscapeQuery(parentId)),
                w => w.Value<string>(0));
            // The album IDs become a comma list such as "3,17,42" for the IN clause.
            string where = string.Join(",", albums);
            return await Album.GetAlbums(Db, "ID IN (" + where + ")", offset, limit);
        }

        public async override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return await Db.Count("SELECT COUNT(*) FROM (SELECT DISTINCT Year/10000 FROM Songs WHERE Year != -1)");
            }

            var albums = await Db.Query(
                string.Format("SELECT DISTINCT IDAlbum FROM Songs WHERE Year >= '{0}' * 10000 AND Year < '{0}' * 10000 + 10000 ORDER BY Album ASC", DbHelper.EscapeQuery(parentId)),
                w => w.Value<string>(0));
            string where = string.Join(",", albums);
            // Counts through the same ID list as GetItems, so the totals match.
            return await Album.GetAlbumCount(Db, "ID IN (" + where + ")");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // The song query uses the year range directly rather than the album list, so it
            // matches songs by their own year.
            return Task.FromResult(GetSongQueryFromWhere(
                string.Format("Year >= '{0}' * 10000 AND Year < '{0}' * 10000 + 10000", DbHelper.EscapeQuery(parentId))));
        }
    }
}

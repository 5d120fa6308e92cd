/*
 * Serves browsing by song rating. The listed ratings run from 0 to 100 in steps of 10, with -1 for
 * unrated. The root lists twelve fixed rating nodes, and each node's ID is the rating plus one, so
 * unrated gets "0" and no node ID equals the root ID "-1". Child listing, counting and song
 * queries subtract one from the ID to get the rating back.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Rating : LibraryItemBase
    {
        public Rating(Controller c) : base(c, DataType.Rating) { }

        public override Task<LibraryNode> GetRootNode()
        {
            return Task.FromResult(new LibraryNode
            {
                Title = "Ratings",
                ID = "-1",
                DataType = DataType.Rating,
                Artist = "12 different ratings"
            });
        }

        /// <summary>
        /// Track counts are queried only when folder data is on; -1 marks a count that was not
        /// fetched and leaves the subtitle empty.
        /// </summary>
        public static async Task<LibraryNode> Create(int item, MM5Database db)
        {
            var count = MMRS.Instance.Settings.SendFolderData
                ? await db.Count("SELECT Count(*) FROM Songs WHERE Rating = " + item)
                : -1;
            return new LibraryNode
            {
                Title = GetRatingName(item),
                DataType = DataType.Rating,
                ID = (item + 1).ToString(),
                Rating = item,
                Artist = count == -1 ? "" : ("Tracks: " + count)
            };
        }

        private static string GetRatingName(int item)
        {
            if (item == -1)
                return "Unrated";
            if (item == 0)
                return "Zero stars";
            // Dividing by 20 gives stars with one decimal; for example, 70 gives 3.5 stars, and 20
            // gives 1.0 with no plural "s".
            string ret = (item / 20m).ToString("n1") + " star";
            if (item != 20)
                ret += "s";
            return ret;
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // The list holds every step from 100 down to 0, then -1, matching the fixed count of
            // 12. Songs under a rating are sorted by title.
            return parentId == "-1"
                ? Task.FromResult(new[] { 100, 90, 80, 70, 60, 50, 40, 30, 20, 10, 0, -1 }
                    .Select(r => Create(r, Db).Result)
                    .ToArray())
                : Song.GetSongs("Rating = " + (int.Parse(parentId) - 1), offset, limit, "SongTitle ASC");
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            return parentId == "-1"
                ? Task.FromResult(12)
                : Song.GetSongCount(Db, "Rating = " + (int.Parse(parentId) - 1));
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            return Task.FromResult(GetSongQueryFromWhere("Rating = " + (int.Parse(parentId) - 1)));
        }
    }
}

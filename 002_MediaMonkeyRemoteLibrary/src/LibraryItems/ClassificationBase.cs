/*
 * Lists the values of one classification kind from the Lists table and, beneath each value, the
 * songs whose column of the same name contains it. A parentId of "-1" selects the list of values;
 * any other parentId is a value name, escaped and matched as a LIKE substring. GetItems,
 * GetItemCount and GetSongQuery build that same where text, so the listing, count and play query
 * stay in step.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class ClassificationBase : LibraryItemBase
    {
        /// <summary>
        /// The enum name is used as the Songs column name and the integer value as IDListType in
        /// Lists.
        /// </summary>
        private readonly Classification _cls;

        public ClassificationBase(Controller c, Classification cls) : base(c, ToType(cls))
        {
            _cls = cls;
        }

        /// <summary>
        /// Leaves _cls at its default value, which every query here then uses.
        /// </summary>
        public ClassificationBase(Controller c) : base(c, DataType.Classification)
        {
        }

        /// <summary>
        /// The value's text is both Title and ID, so the ID later comes back as parentId. Example:
        /// counts {"Calm": 1234} gives Album "Tracks: 1,234" in an English culture. A name missing
        /// from counts gives "Tracks: 0", and null counts gives an empty string.
        /// </summary>
        public static LibraryNode Create(JArray w, Dictionary<string, int> counts, Classification cls)
        {
            var name = w.Value<string>(0);
            return new LibraryNode
            {
                Title = name,
                ID = name,
                DataType = ToLibraryNodeType(cls),
                Album = counts == null ? "" : "Tracks: " + ((counts.ContainsKey(name) ? counts[name] : 0).ToString("n0"))
            };
        }

        private static DataType ToLibraryNodeType(Classification cls)
        {
            DataType[] types = { DataType.Tempo, DataType.Mood, DataType.Occasion, DataType.Quality };
            // Picks by position: value 1 gives Tempo and 4 gives Quality. Any value outside 1 to 4
            // throws IndexOutOfRangeException.
            return types[(int)cls - 1];
        }

        private static DataType ToType(Classification cls)
        {
            switch (cls)
            {
                case Classification.Tempo: return DataType.Tempo;
                case Classification.Mood: return DataType.Mood;
                case Classification.Occasion: return DataType.Occasion;
                case Classification.Quality: return DataType.Quality;
                // Unlike ToLibraryNodeType, any other value falls back to DataType.Classification
                // instead of throwing.
                default: return DataType.Classification;
            }
        }

        public override async Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                // Counts are computed only when SendFolderData is set; otherwise Create leaves
                // Album empty.
                var counts = SendFolderData ? await GetClassificationCounts(_cls) : null;
                return await Db.Query("SELECT TextData FROM Lists " +
                                            "WHERE IDListType = " + (int)_cls + " ORDER BY SortOrder" + DbHelper.AddExtras(offset, limit),
                                    w => { return Create(w, counts, _cls); });
            }

            // LIKE with % on both sides matches substrings, so "Calm" also matches "Very Calm".
            // Songs sort by disc, then by the track number cast to an integer, so 10 follows 9.
            return await Song.GetSongs($"{_cls} LIKE '%{DbHelper.EscapeQuery(parentId)}%'", offset, limit, "DiscNumber, CAST(TrackNumber as INTEGER)");
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
                return Db.Count($"SELECT COUNT(1) FROM Lists WHERE IDListType = {(int)_cls} ORDER BY SortOrder");

            return Song.GetSongCount(Db, $"{_cls} LIKE '%{DbHelper.EscapeQuery(parentId)}%'");
        }

        private async Task<Dictionary<string, int>> GetClassificationCounts(Classification cls)
        {
            // Rows are grouped by the raw field, which may hold several values split by ';'.
            // Example: three songs with "Calm; Happy" and two with "Happy" give Calm 3 and Happy 5
            // after splitting, trimming and summing.
            return (await Db.Query($"SELECT {cls}, COUNT({cls}) as Count FROM Songs WHERE {cls} != \"\" GROUP BY {cls}",
                            w => { return new { Classification = w.Value<string>(0), Count = w.Value<int>(1) }; })).SelectMany(p =>
                                    p.Classification.Split(';').Select(c => new { Classification = c.Trim(), Count = p.Count }))
                        .GroupBy(p => p.Classification)
                        .ToDictionary(p => p.Key, v => v.Sum(c => c.Count));
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            return Task.FromResult(GetSongQueryFromWhere($"{_cls} LIKE '%{DbHelper.EscapeQuery(parentId)}%'"));
        }
    }
}

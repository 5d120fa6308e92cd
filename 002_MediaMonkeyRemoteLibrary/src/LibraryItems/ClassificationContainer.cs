/*
 * Provides the "Classifications" root and, under it, four fixed child nodes, one per
 * classification kind. Each child has ID "-1", so the matching classification item opens on its
 * list of values. The number of values per kind comes from C.Library.GetListsFromDB, and nothing
 * under this container can be played.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class ClassificationContainer : LibraryItemBase
    {
        public ClassificationContainer(Controller c) : base(c, DataType.Classification)
        {
        }

        public override Task<LibraryNode> GetRootNode()
        {
            return Task.FromResult(new LibraryNode
            {
                Title = "Classifications",
                ID = "-1",
                DataType = DataType.Classification,
                Artist = "4 different classifications"
            });
        }

        public override async Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // Each entry is split on 'µ' and its first field compared with "1" to "4", the numbers
            // ClassificationBase maps to Tempo, Mood, Occasion and Quality. Example: entries
            // "2µCalm" and "2µHappy" give "Moods: 2".
            var lists = (await C.Library.GetListsFromDB()).Select(p => p.Split('µ')).ToArray();
            var tempos = $"Tempos: {lists.Count(p => p[0] == "1").ToString("n0")}";
            var moods = $"Moods: {lists.Count(p => p[0] == "2").ToString("n0")}";
            var occasions = $"Occasions: {lists.Count(p => p[0] == "3").ToString("n0")}";
            var qualities = $"Qualities: {lists.Count(p => p[0] == "4").ToString("n0")}";

            // Children come back in the order Moods, Occasions, Tempos, Qualities, which is not
            // their numeric order. Offset and limit are ignored.
            return new[]
            {
                new LibraryNode
                {
                    Title = "Moods",
                    ID = "-1",
                    DataType = DataType.Mood,
                    Artist = moods
                },
                new LibraryNode
                {
                    Title = "Occasions",
                    ID = "-1",
                    DataType = DataType.Occasion,
                    Artist = occasions
                },
                new LibraryNode
                {
                    Title = "Tempos",
                    ID = "-1",
                    DataType = DataType.Tempo,
                    Artist = tempos
                },
                new LibraryNode
                {
                    Title = "Qualities",
                    ID = "-1",
                    DataType = DataType.Quality,
                    Artist = qualities
                }
            };
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            // Fixed at 4 to match the array that GetItems always returns.
            return Task.FromResult(4);
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Always throws, so a play request on this container fails instead of yielding a
            // query.
            throw new NotImplementedException("Cannot play a classification container.");
        }
    }
}

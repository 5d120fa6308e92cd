/*
 * Presents an "All tracks" root node with ID "-1". Its listing, count and play query each pass an
 * empty where text to the song helpers, so this class adds no filter of its own and ignores
 * parentId and additionalData.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class AllTracks : LibraryItemBase
    {
        public AllTracks(MediaMonkey.Controller c) : base(c, DataType.AllTracks)
        {
        }

        public override async Task<LibraryNode> GetRootNode()
        {
            return new LibraryNode
            {
                Title = "All tracks",
                ID = "-1",
                DataType = DataType.AllTracks,
                Artist = FormatOrEmpty("Tracks: ", await GetItemCount("-1")),
            };
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            return Song.GetSongs("", offset, limit, "SongTitle");
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            return Song.GetSongCount(Db, "");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            return Task.FromResult(GetSongQueryFromWhere(""));
        }
    }
}

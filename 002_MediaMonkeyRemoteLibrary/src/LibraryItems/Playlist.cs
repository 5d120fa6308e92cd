/*
 * Serves the playlist tree by calling helper functions inside MediaMonkey 5 over the controller's
 * MM5 connection, instead of querying the database for contents and counts. The root ID "-1" is
 * turned into parent 0 before each call. A playlist's song query is a "[PLAYLIST]:" marker plus
 * its ID rather than SQL. GetLinearList flattens the tree from the database into its leaf
 * playlists.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Playlist : LibraryItemBase
    {
        public Playlist(Controller c) : base(c, DataType.Playlist) { }

        public async override Task<LibraryNode> GetRootNode()
        {
            // The count call runs only when folder data is on; otherwise zero is handed to the
            // formatter.
            var playlists = SendFolderData
                ? await GetItemCount("-1")
                : 0;
            return new LibraryNode
            {
                Title = "Playlists",
                ID = "-1",
                DataType = DataType.Playlist,
                Artist = FormatOrEmpty("Playlists: ", playlists)
            };
        }

        public override Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            // A parent ID that fails to parse leaves id at 0, so it is browsed like the root.
            if (parentId == "-1") parentId = "0";
            int id;
            int.TryParse(parentId, out id);
            // Builds the script call as text, with the flag converted by Js.ToString and the
            // numbers inserted directly.
            return C.MM5Conn.Get<LibraryNode[]>("mmrHelper.playlists.getContentsByParentIdAsync(" + id + ", " + Js.ToString(SendFolderData) + ", " + offset + ", " + limit + ")");
        }

        public override Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1") parentId = "0";
            int id;
            int.TryParse(parentId, out id);
            return C.MM5Conn.Get<int>("mmrHelper.playlists.getContentCountByParentIdAsync(" + id + ")");
        }

        public override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // For example, "[PLAYLIST]:7" names playlist 7 for the caller to resolve.
            return Task.FromResult("[PLAYLIST]:" + parentId);
        }

        public async Task<LibraryNode[]> GetLinearList()
        {
            // Auto-playlists are left out, and names sort without a leading "the ".
            var playlists = await Db.Query("SELECT IDPlaylist, PlaylistName, ParentPlaylist FROM Playlists WHERE IsAutoPlaylist = 0 ORDER BY case when PlaylistName like \"the %\" then trim(substr(PlaylistName, 4)) else PlaylistName end", p => new
            {
                Id = p.Value<string>(0),
                Name = p.Value<string>(1),
                ParentId = p.Value<string>(2)
            });
            // Any playlist that is the parent of another counts as a folder and is dropped. For
            // rows 1 (parent 0), 2 (parent 1) and 3 (parent 0), playlist 1 is removed and 2 and 3
            // remain.
            List<string> parents = playlists.Select(p => p.ParentId).Distinct().ToList();
            return playlists.Where(p => !parents.Contains(p.Id)).Select(w => new LibraryNode
            {
                ID = w.Id,
                Title = w.Name,
                DataType = DataType.Playlist
            }).ToArray();
        }
    }
}

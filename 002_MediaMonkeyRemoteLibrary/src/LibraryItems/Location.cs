/*
 * Location browses the folder tree stored in the Folders table, where each row names its parent
 * through IDParentFolder. The root "-1" lists the children of the top folders, which are those
 * whose parent is 0. Any other ID lists its subfolders first and then its songs, with one offset
 * and limit window spanning both, cut by CutManually. Counts add subfolders and songs. The song
 * query collects a folder and all its descendants from one loaded copy of the folders table.
 */
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.MediaMonkey5;
using MediaMonkey_Remote_Library.Helpers;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public class Location : LibraryItemBase
    {
        public Location(Controller c) : base(c, DataType.Folder)
        {
        }

        public async override Task<LibraryNode> GetRootNode()
        {
            // Only when folder data is on does this add TrackCount over the folders the root
            // lists; otherwise count is 0.
            var count = SendFolderData ? (await Db.QuerySelectArray<int>("Folders", new[] { "Folder", "ID", "TrackCount" },
            "TrackCount", $"IDParentFolder IN (SELECT ID FROM Folders WHERE IDParentFolder = 0)", "Folder", 0, 0)).Sum() : 0;

            return new LibraryNode()
            {
                Title = "Location",
                ID = "-1",
                DataType = DataType.Folder,
                Artist = FormatOrEmpty("Tracks: ", count),
            };
        }


        /// <summary>
        /// TrackCount is shown only when folder data is on; otherwise Album is left as the new node
        /// has it.
        /// </summary>
        public static LibraryNode Create(JObject w)
        {
            LibraryNode ln = new LibraryNode();
            if (MMRS.Instance.Settings.SendFolderData)
            {
                ln.Album = "Tracks: " + w.Value<int>("TrackCount").ToString("n0");
            }
            ln.DataType = DataType.Folder;
            ln.Title = w.Value<string>("Folder");
            ln.ID = w.Value<string>("ID");

            return ln;
        }

        public override async Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return await GetFolders(Db, $"IDParentFolder IN (SELECT ID FROM Folders WHERE IDParentFolder = 0)", offset, limit);
            }

            // All subfolders are fetched unpaged with 0, 0 so the window can be cut in memory;
            // songs then fill whatever room the folders leave.
            LibraryNode[] folders = await GetFolders(Db, $"IDParentFolder = '{DbHelper.EscapeQuery(parentId)}'", 0, 0);
            var cutFolders = CutManually(folders, offset, limit);
            // Songs are queried when the window still has room after the folders, or when no limit
            // was given.
            if(cutFolders.count > 0 || limit < 1)
            {
                var songs = await Song.GetSongs($"IDFolder = '{DbHelper.EscapeQuery(parentId)}'", cutFolders.offset, cutFolders.count, $"DiscNumber, CAST(TrackNumber as INTEGER)");
                cutFolders.nodes = cutFolders.nodes.Concat(songs).ToArray();
            }

            return cutFolders.nodes;
        }

        /// <summary>
        /// Example with 3 folders: offset 5 and limit 4 takes no folders and turns offset into 2
        /// with limit 4, so songs start at index 2. Offset 1 and limit 4 takes folders 1 and 2,
        /// then returns offset 0 and count 2 for the songs.
        /// </summary>
        private (LibraryNode[] nodes, int offset, int count) CutManually(LibraryNode[] array, int offset, int limit)
        {
            var nodes = array.Skip(offset).Take(limit < 1 ? array.Length : limit).ToArray();
            if (nodes.Length == 0)
            {
                // The window lies past all folders, so the folder count is taken off the offset
                // before it is used on songs.
                offset -= array.Length;
            } else
            {
                offset = 0;
                limit -= nodes.Length;
            }

            return (nodes, offset, limit);
        }

        public override async Task<int> GetItemCount(string parentId, JObject additionalData = null)
        {
            if (parentId == "-1")
            {
                return await GetFolderCount(Db, $"IDParentFolder IN (SELECT ID FROM Folders WHERE IDParentFolder = 0)");
            }
            // The total is direct subfolders plus songs directly in this folder, the two parts
            // GetItems pages through.
            var i = await GetFolderCount(Db, $"IDParentFolder = '{DbHelper.EscapeQuery(parentId)}'");
            var j = await Song.GetSongCount(Db, $"IDFolder = '{DbHelper.EscapeQuery(parentId)}'");
            return i + j;
        }

        public static async Task<LibraryNode[]> GetFolders(MM5Database db, string where, int offset, int limit)
        {
            // Rows are ordered by folder name and mapped by Create.
            return await db.QuerySelect<LibraryNode>("Folders", new string[] { "Folder", "ID", "TrackCount" }, where, "Folder", offset, limit, Create);
        }

        public static Task<int> GetFolderCount(MM5Database db, string where)
        {
            return db.Count($"SELECT COUNT(1) FROM Folders {DbHelper.AddWhere(where)}");
        }

        public async override Task<string> GetSongQuery(string parentId, JObject additionalData = null)
        {
            // Every folder's ID and parent ID is loaded once, so the descendant search below runs
            // in memory.
            var folders = await Db.QuerySelect<(string id, string parentId)>("Folders", new string[] { "ID", "IDParentFolder" }, "",
                "", 0, 0, w => (w.Value<string>("ID"), w.Value<string>("IDParentFolder")));

            // The root "-1" holds the folders that it lists: the children of the top folders.
            HashSet<string> set = parentId == "-1"
                ? new HashSet<string>(folders.Where(p => folders.Any(q => q.id == p.parentId && q.parentId == "0")).Select(p => p.id))
                : new HashSet<string>() { parentId };
            // Each pass adds the children of every folder already in the set, and the loop ends
            // after a pass that adds nothing, so a tree of any depth is covered. New IDs are
            // gathered in a separate list because the set is being enumerated during the pass.
            var processing = true;
            while(processing)
            {
                processing = false;
                List<string> newItems = new List<string>();
                foreach (var id in set)
                {
                    foreach (var item in folders.Where(p => p.parentId == id).Select(p => p.id))
                    {
                        if(!set.Contains(item))
                        {
                            newItems.Add(item);
                            processing = true; //if this is not true, we won't loop again as no new items were added to the main set
                        }
                    }
                }

                foreach (var item in newItems)
                {
                    set.Add(item);
                }
            }

            // Each collected folder ID is escaped and quoted. Songs are ordered by artist, album,
            // disc and integer track number.
            return $"SELECT * FROM Songs WHERE IDFolder IN ({string.Join(", ", set.Select(p => "'" + DbHelper.EscapeQuery(p) + "'"))}) ORDER BY Artist, Album, DiscNumber, CAST(TrackNumber as INTEGER)";
        }
    }
}

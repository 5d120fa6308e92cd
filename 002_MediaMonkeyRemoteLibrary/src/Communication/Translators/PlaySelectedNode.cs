/*
 * A node to play, mapped to JSON under the short keys "p" (index), "t" (type) and "i" (ID).
 * FromLibraryNode copies those three values from a LibraryNode. Flatten turns a mixed selection
 * into a plain song list: it asks the library for the contents of each non-song node and converts
 * the results the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Library;
using Newtonsoft.Json;

namespace MediaMonkey_Remote_Library.Communication.Translators
{
    public class PlaySelectedNode
    {
        [JsonProperty("p")]
        public int Index { get; set; }
        [JsonProperty("t")]
        public DataType Type { get; set; }
        [JsonProperty("i")]
        public string Id { get; set; }
        /// <summary>
        /// Excluded from JSON and derived on each read: true only when Id has at least one
        /// character, so a node with a null or empty Id reports not loaded.
        /// </summary>
        [JsonIgnore]
        public bool IsLoaded => !string.IsNullOrEmpty(Id);

        public static PlaySelectedNode FromLibraryNode(LibraryNode libraryNode)
        {
            return new PlaySelectedNode()
            {
                Type = libraryNode.DataType, Id = libraryNode.ID, Index = libraryNode.Index
            };
        }

        /// <summary>
        /// Recursively expands folder-type nodes until only Song nodes remain, keeping input
        /// order. Each non-song node costs one GetContents call per level.
        /// </summary>
        public static async Task<List<PlaySelectedNode>> Flatten(Library.Library lib, IEnumerable<PlaySelectedNode> nodes)
        {
            var final = new List<PlaySelectedNode>();
            foreach (PlaySelectedNode node in nodes)
            {
                if (node.Type == DataType.Song)
                {
                    final.Add(node);
                }
                else
                {
                    // GetContents is called with offset 0 and limit 0, and each returned
                    // LibraryNode is converted and flattened again. Songs found at any depth
                    // replace their parent in place, so the result is in depth-first order.
                    final.AddRange(await Flatten(lib, (await lib.GetContents(node.Type, node.Id, 0, 0)).Select(FromLibraryNode)));
                }
            }
            return final;
        }
    }
}

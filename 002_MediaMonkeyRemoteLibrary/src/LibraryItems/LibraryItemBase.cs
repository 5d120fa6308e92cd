/*
 * Base for library item kinds. It holds the controller and data type, reads the database through
 * the controller, and takes SendFolderData from global settings. Subclasses supply items, counts
 * and a song query for a parent ID, and may override the root node. Two helpers build a song query
 * from a WHERE clause and format optional counts.
 */
using System.Threading.Tasks;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.MediaMonkey5;
using Newtonsoft.Json.Linq;
using NLog;

namespace MediaMonkey_Remote_Library.LibraryItems
{
    public abstract class LibraryItemBase
    {
        protected readonly Controller C;
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read from the controller on every access, so it follows the controller's current
        /// database.
        /// </summary>
        protected MM5Database Db => C.Database;
        public DataType Type { get; private set; }
        public bool SendFolderData => MMRS.Instance.Settings.SendFolderData;
        protected LibraryItemBase(Controller c, DataType type)
        {
            C = c;
            Type = type;
        }

        public string GetSongQueryFromWhere(string where)
        {
            string orderby = "AlbumArtist, Album, DiscNumber, CAST(TrackNumber as INTEGER)";
            // Both parts go through MM5Database.CheckQueryParts before being joined. Songs are
            // sorted by album artist, album, disc and numeric track.
            MM5Database.CheckQueryParts(where, orderby);
            return "SELECT * FROM Songs" + DbHelper.AddWhere(where) + " ORDER BY " + orderby;
        }

        /// <summary>
        /// Counts below 1 give an empty string. A format containing "{0}" gets the count inserted;
        /// any other format has the count appended. For example, ("Albums: ", 1234) gives "Albums:
        /// 1,234" under an English culture.
        /// </summary>
        protected string FormatOrEmpty(string format, int count)
        {
            if (count < 1)
            {
                return "";
            }
            if (format.Contains("{0}"))
            {
                return string.Format(format, count.ToString("n0"));
            }
            return format + count.ToString("n0");
        }

        /// <summary>
        /// The node shown in the library root; only the items listed there override it.
        /// </summary>
        public virtual Task<LibraryNode> GetRootNode()
        {
            throw new System.NotSupportedException(Type + " has no root node.");
        }

        public abstract Task<LibraryNode[]> GetItems(string parentId, int offset, int limit, JObject additionalData = null);
        public abstract Task<int> GetItemCount(string parentId, JObject additionalData = null);
        public abstract Task<string> GetSongQuery(string parentId, JObject additionalData = null);
    }
}

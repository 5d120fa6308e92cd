using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.Plugins
{
    public static class MiniLyrics
    {
        /// <summary>
        /// The lyrics that MediaMonkey holds for the track.
        /// </summary>
        public static Task<string> GetLyrics(int songId)
        {
            return MMRS.Instance.Controller.MM5Conn.Get<string>("mmrHelper.library.getLyricsAsync(" + songId + ")");
        }
    }
}

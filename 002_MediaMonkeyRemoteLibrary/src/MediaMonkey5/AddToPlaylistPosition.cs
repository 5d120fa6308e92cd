/*
 * Where added tracks go in the playlist: now, next or last.
 */
namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public enum AddToPlaylistPosition
    {
        Now,
        Next,
        Last
    }
}

/*
 * Kinds of library search the remote can request.
 */
namespace MediaMonkey_Remote_Library.Enums
{
    public enum SearchType
    {
        Tracks,
        Albums,
        Artists,
        Genres,
        Everything,
        Folders
    };
}

namespace MediaMonkey_Remote_Library.Enums
{
    /// <summary>
    /// Tells the receiver how to read the response payload. Values are positional, so new ones go
    /// at the end.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        ///     Song data is sent using command <see cref="Commands.GetMultipleSongDetails"/>,
        ///     the extra data is available in <see cref="NetworkResponse.Songs"/> or as string
        ///     in <see cref="NetworkResponse.RawContent"/>.
        /// </summary>
        Song,

        /// <summary>
        ///     <see cref="NetworkResponse.RawContent"/> is data from MediaMonkey folder navigation
        ///     command <see cref="Commands.GetRootLibraryNodes"/> and <see cref="Commands.GetLibraryContents"/>.
        /// </summary>
        Folder,
        
        Playlist,
        
        /// <summary>
        ///     Command could not be fulfilled for some reason. Check the <see cref="NetworkResponse.Status"/>.
        /// </summary>
        Error,
        
        Information,
        
        /// <summary>
        ///     Used by the DEPRECATED_Search client response, do not use this in the new versions station.
        /// </summary>
        Search,
        
        /// <summary>
        ///     Used to show that the current song is a streamed file.
        /// </summary>
        StreamedSong,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Collection,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Genre,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        AlbumArtist,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Album,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        GenreArtist,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Year,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Rating,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Occasion,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Mood,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Tempo,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Quality,

        /// <summary>
        ///     <see cref="Commands.GetListsFromDB"/>.
        /// </summary>
        Classification,

        /// <summary>
        /// Deprecated values stay in place so the values after them keep their numbers.
        /// </summary>
        DEPRECATED_ComputerFolder,
        DEPRECATED_ComputerFile,
        AllTracks,
        Artist,
        GenreArtistAlbum,
        ArtistAlbum,

        /// <summary>
        ///     NOTE: Only used on the Android client.
        /// </summary>
        NowPlaying
    }
}

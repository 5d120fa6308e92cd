/*
 * Command identifiers exchanged with the remote apps; only the numeric value of each member
 * crosses the wire.
 */
namespace MediaMonkey_Remote_Library.Communication
{
    // This is used by *all* projects (Unity, Xamarin, Library, WPF), a change here
    // will require changes in both remote versions.
    // APPEND only.
    // DO NOT MERGE/CHANGE ORDER OF EXISTING!
    public enum Commands
    {
        Play,       // 0
        Pause,      // 1
        Toggle,     // 2
        Stop,       // 3

        /// <summary>
        /// Members have no explicit values, so each value is its position: NextSong is 4 and
        /// PreviousSong is 5.
        /// </summary>
        NextSong,
        PreviousSong,

        SystemVolume,
        MMVolume,
        Playback,

        StopAfterCurrent,
        ToggleShuffle,
        ToggleContinuous,
        GetConnectionString,
        SetRating,
        MoveTo,             // 14
        GetVersion,         // 15
        GetAlbumArtAsBytes, // 16

        ComputerHibernate,  // 17
        ComputerSleep,      // 18
        ComputerLock,       // 19
        ComputerScreenOff,  // 20
        ComputerScreenOn,   // 21
        ComputerShutDown,   // 22
        ComputerRestart,    // 23

        GetRootLibraryNodes,  // 24
        GetLibraryContents,   // 25
        PlayLibraryNode,      // 26
        PlayLibraryNodeNext,  // 27
        PlayLibraryNodeLast,  // 28
        RemoveByIndex,        // 29

        Duplicate,          // 30
        StartMediaMonkey,   // 31
        KillMediaMonkey,    // 32
        ClearPlaylist,      // 33

        GetStatus,               // 34
        GetMultipleSongDetails,  // 35
        /// <summary>
        /// The count continues here: SetBalance is 36 and LaunchUpdate is 37.
        /// </summary>
        SetBalance,
        LaunchUpdate,

        GetListsFromDB,
        GetTrackDetails,

        SavePlaylist,
        RemoveMultipleFromPlaylist,

        PlayLibraryNodes,
        PlayLibraryNodesNext,
        PlayLibraryNodesLast,

        ToggleAutoDJ,

        GetMacAddress,
        GetLyrics,

        ComputerBlackScreen,
        ComputerScreenSaver,

        GetMultipleSongDetailsByIndex,

        GetServerInfo,
        /// <summary>
        /// AnswerServerCommand is 52; IncomingRequest in RemoteClientHandler never triggers a
        /// client-info request for it.
        /// </summary>
        AnswerServerCommand,

        SetSleepTimer,

        GetEqualizerPresets,
        SetEqualizerPreset,

        TooOldClient,
        InvalidClient,
        UpdateClientInfo,

        GetPlaylists,

        AddToPlaylist,

        GetPermissions,

        AddParentStartPlayingThis,

        /// <summary>
        /// RandomizeNowPlaying is 63, the highest value.
        /// </summary>
        RandomizeNowPlaying
    };
    
}

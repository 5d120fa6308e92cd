/*
 * Holds one track's details as settable properties with no logic: identifiers, tag texts, playback
 * counters, technical stream values, timestamps and state flags. Nothing here parses, checks or
 * links values, so facts that appear in more than one form are stored independently of each other.
 */
namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    /// <summary>
    /// Each property starts at its type default (false, 0 or null) until assigned, so an unset
    /// number cannot be told apart from a real zero.
    /// </summary>
    public class SongData
    {
        /// <summary>
        /// isYoutubeVideo and isVideo are separate flags; setting one does not change the other.
        /// </summary>
        public bool isYoutubeVideo { get; set; }

        /// <summary>
        /// idsong, idalbum, idPlaylistSong, idMedia and id are independent integers; none is
        /// derived from another here.
        /// </summary>
        public int idsong { get; set; }

        public int idalbum { get; set; }

        public int idPlaylistSong { get; set; }

        public int playlistSongOrder  { get; set; }

        public string title { get; set; }

        public string artist { get; set; }

        public string album { get; set; }

        public string albumArtist { get; set; }

        public string path { get; set; }

        public string filename { get; set; }

        /// <summary>
        /// Held as text next to trackNumberInt, and nothing keeps the two in step. The same holds
        /// for discNumber and discNumberInt.
        /// </summary>
        public string trackNumber { get; set; }

        public string episodeNumber { get; set; }

        public string seasonNumber { get; set; }

        public string actor { get; set; }

        public string actors { get; set; }

        public string director { get; set; }

        public string producer { get; set; }

        public string publisher { get; set; }

        public string author { get; set; }

        public string composer { get; set; }

        public string discNumber { get; set; }

        public string genre { get; set; }

        /// <summary>
        /// Ten custom text slots, while Search builds filters only for Custom1 to Custom5.
        /// </summary>
        public string custom1 { get; set; }

        public string custom2 { get; set; }

        public string custom3 { get; set; }

        public string custom4 { get; set; }

        public string custom5 { get; set; }

        public string custom6 { get; set; }

        public string custom7 { get; set; }

        public string custom8 { get; set; }

        public string custom9 { get; set; }

        public string custom10 { get; set; }

        public string extendedTags { get; set; }

        /// <summary>
        /// tempo, mood, occasion and quality are the same four kinds that ClassificationBase lists,
        /// each held here as one string.
        /// </summary>
        public string tempo { get; set; }

        public string mood { get; set; }

        public string occasion { get; set; }

        public string quality { get; set; }

        public string lyricist { get; set; }

        public string conductor { get; set; }

        public string involvedPeople { get; set; }

        public string origTitle { get; set; }

        public string origArtist { get; set; }

        public string origLyricist { get; set; }

        public string copyright { get; set; }

        public string encoder { get; set; }

        public string isrc { get; set; }

        public string groupDesc { get; set; }

        public string subtitle { get; set; }

        public string summary { get; set; }

        public string commentShort { get; set; }

        public string lyricsShort { get; set; }

        public int bpm { get; set; }

        public int bps { get; set; }

        public int percentPlayed { get; set; }

        public int trackType { get; set; }

        /// <summary>
        /// trackType is numeric, while trackTypeStr and trackTypeStringId hold text forms; all
        /// three are stored independently.
        /// </summary>
        public string trackTypeStr { get; set; }

        public string trackTypeStringId { get; set; }

        public int cacheStatus { get; set; }

        public int rating { get; set; }

        /// <summary>
        /// date and origDate are integers kept alongside year, month, day and origYear, origMonth,
        /// origDay, with no derivation between them.
        /// </summary>
        public int date { get; set; }

        public int origDate { get; set; }

        public int trackNumberInt { get; set; }

        public int discNumberInt { get; set; }

        public int songLength { get; set; }

        public int bitrate { get; set; }

        public int fileLength { get; set; }

        public int frequency { get; set; }

        public int playCounter { get; set; }

        public int startTime { get; set; }

        public int stopTime { get; set; }

        public int skipCount { get; set; }

        public int stereo { get; set; }

        /// <summary>
        /// Timestamps such as this one and its _UTC partner are strings, not DateTime, so any
        /// parsing is left to the code that reads them. fileModified, dateAdded and trackModified
        /// follow the same pattern.
        /// </summary>
        public string lastTimePlayed { get; set; }

        public string lastTimePlayed_UTC { get; set; }

        public bool vbr { get; set; }

        public bool isVideo { get; set; }

        public bool isPlaying { get; set; }

        public int maxSample { get; set; }

        public int normalizeTrack { get; set; }

        public int normalizeAlbum { get; set; }

        public int volumeLeveling { get; set; }

        public string fileType { get; set; }

        public string parentalRating { get; set; }

        public string initialKey { get; set; }

        public string language { get; set; }

        public string fileModified { get; set; }

        public string fileModified_UTC { get; set; }

        public string dateAdded { get; set; }

        public string dateAdded_UTC { get; set; }

        public bool isntInDB { get; set; }

        public int playbackPos { get; set; }

        public string trackModified { get; set; }

        public string trackModified_UTC { get; set; }

        public string artworkModified_UTC { get; set; }

        public bool seekable { get; set; }

        public bool longTextLoaded { get; set; }

        public bool modified { get; set; }

        public bool allAddonsReaded { get; set; }

        public bool listsModif { get; set; }

        public bool dirtyModified { get; set; }

        public bool newlyScanned { get; set; }

        public bool lyricsSearched { get; set; }

        public int temporaryOrder { get; set; }

        public int year { get; set; }

        public int month { get; set; }

        public int day { get; set; }

        public int origYear { get; set; }

        public int origMonth { get; set; }

        public int origDay { get; set; }

        public int idMedia { get; set; }

        public int mediaSN { get; set; }

        public string mediaLabel { get; set; }

        public string webSource { get; set; }

        public string originalPath { get; set; }

        public string sync_id { get; set; }

        /// <summary>
        /// width and height are integers, while dimensions is separate text. Likewise, frameRate is
        /// an integer and frameRateStr is text.
        /// </summary>
        public int width { get; set; }

        public int height { get; set; }

        public int frameRate { get; set; }

        public string frameRateStr { get; set; }

        public string dimensions { get; set; }

        public int autoTagState { get; set; }

        public string mimeType { get; set; }

        public string organizedPath { get; set; }

        public bool supportPin { get; set; }

        public bool deleted { get; set; }

        public bool dontNotify { get; set; }

        public bool isStatusBarSource { get; set; }

        public bool isObservable { get; set; }

        public int id { get; set; }

        public string objectType { get; set; }

        public string persistentID { get; set; }

        public bool native { get; set; }
    }
}

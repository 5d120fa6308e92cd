namespace MediaMonkey_Remote_Library.Communication.Network
{
    /// <summary>
    /// Sent with every response. The values are positional, so new ones go at the end.
    /// </summary>
    public enum NetworkStatus
    {
        /// <summary>
        ///     Command was successfully executed and responded.
        /// </summary>
        Success,

        /// <summary>
        ///     Command was successfully executed, however the command had no results.
        /// </summary>
        Failure,

        /// <summary>
        ///     Command is unknown and can't be executed.
        /// </summary>
        InvalidCommand,
        
        /// <summary>
        ///     MediaMonkey is not running and command can not be executed.
        /// </summary>
        NoMediaMonkey,

        NetworkError,

        /// <summary>
        ///     The JSON packet failed to parse, this is a client-side error.
        /// </summary>
        ParseError,
        /// <summary>
        /// Kept so the values after it keep their numbers.
        /// </summary>
        DEPRECATED_InvalidPassword,
        InvalidElevation
    }
}

namespace MediaMonkey_Remote_Library.Communication
{
    /// <summary>
    /// A request that goes from the server to the client, piggybacked on a response.
    /// </summary>
    public enum ServerCommand
    {
        /// <summary>
        ///     No server command, useful when other statuses can be sent in the same
        ///     response.
        /// </summary>
        None,

        /// <summary>
        ///     Request client information, the response must be no older than a day.
        /// </summary>
        ClientInfo,
        
        /// <summary>
        ///     Requests the log.
        /// </summary>
        GetLog
    }
}

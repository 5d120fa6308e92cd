namespace MediaMonkey_Remote_Library.Online
{
    public static class OnlineConnector
    {
        /// <summary>
        /// The server's address as seen from outside; null until something sets it.
        /// </summary>
        public static string LastExternalIp { get; set; }
    }
}

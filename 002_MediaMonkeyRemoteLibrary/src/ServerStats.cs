using System;

namespace MediaMonkey_Remote_Library
{
    /// <summary>
    /// Traffic counters of the running server.
    /// </summary>
    public class ServerStats
    {
        public DateTime LastCommand { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
        public long ArtBytesSent { get; set; }
    }
}

using System;
using MediaMonkey_Remote_Library.Communication.Network;

namespace MediaMonkey_Remote_Library.Communication
{
    /// <summary>
    /// A server command waiting for the client's answer, found again by its ID.
    /// </summary>
    public class ServerCommandHandler
    {
        public string ID { get; set; }
        public ServerCommand Command { get; set; }
        public Action<NetworkRequest> Callback { get; set; }
    }
}

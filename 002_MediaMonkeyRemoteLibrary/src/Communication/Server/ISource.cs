using System.Net.Sockets;

namespace MediaMonkey_Remote_Library.Communication.Server
{
    /// <summary>
    ///     Represent a client that is directly communicating with this software - 
    ///     this is a client you can send data back to directly on the same socket,
    ///     unlike clients coming from the internet which must communicate with us
    ///     differently (since F5, I believe, unsure. Just know that you can't send
    ///     data to them directly).
    /// </summary>
    public interface ISource
    {
        /// <summary>
        /// Sends on the same socket the request came in on.
        /// </summary>
        void Send(byte[] bytes);
        string GetIp();
    }
}

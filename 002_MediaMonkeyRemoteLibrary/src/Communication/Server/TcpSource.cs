/*
 * Wraps an accepted TCP socket as a reply target: Send writes synchronously, and GetIp returns the
 * local endpoint address, or an empty string.
 */
using System.Net.Sockets;

namespace MediaMonkey_Remote_Library.Communication.Server
{
	public sealed class TcpSource : ISource
	{
		private readonly Socket _socket;

		public TcpSource(Socket socket)
		{
			_socket = socket;
		}

		public void Send(byte[] bytes)
		{
			_socket.Send(bytes);
		}

		public string GetIp()
		{
			if (_socket.LocalEndPoint is System.Net.IPEndPoint ep)
			{
				return ep.Address.ToString();
			}

			return "";
		}
	}
}

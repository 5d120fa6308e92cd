/*
 * A background thread blocks on a UDP socket, decodes each datagram as ASCII and passes it to
 * InternalMessageReceived. By default that hook parses a NetworkRequest and raises it with a
 * UdpSource that replies to the sender. Subclasses override that hook and the empty
 * InvalidateCache. Kill clears the loop flag, aborts the thread and closes the socket. A
 * SocketException from the closed socket also ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MediaMonkey_Remote_Library.Communication.Network;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Server
{
	/// <summary>
	/// UDP Server
	/// </summary>
	public class UdpServer : AServer
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private Thread _worker;
		private UdpClient _socket;
		private IPEndPoint _ep;

		public int Port { get; private set; }
		private bool _run = true;

		public UdpServer(int port = 12511)
		{
			StartServer(IPAddress.Any, port);
		}

		public UdpServer(IPAddress ip, int port)
		{
			StartServer(ip, port);
		}

		protected void StartServer(IPAddress ip, int port)
		{
			logger.Debug($"Starting UDP server at: {ip}:{port}");
			Port = port;
			_socket = new UdpClient(port);
			_ep = new IPEndPoint(IPAddress.Any, port); // endpoint where server is listening
			_worker = new Thread(() =>
			{
				while (_run)
				{
					try
					{
						// Receive replaces _ep with the sender's endpoint, which the reply source
						// below captures.
						byte[] buffer = _socket.Receive(ref _ep);
						string msg = Encoding.ASCII.GetString(buffer);
						// Because the loop afterwards assigns a new endpoint object rather than
						// changing this one, the UdpSource keeps pointing at the sender.
						InternalMessageReceived(_socket, _ep, msg);

						// Reset client to receive anyone anywhere
						_ep = new IPEndPoint(IPAddress.Any, port);
					}
					catch (ThreadInterruptedException)
					{
						break;
					}
					catch (SocketException)
					{
						// Dead
						break;
					}
					// The 100 ms pause after each datagram limits the thread to about ten messages
					// a second.
					Thread.Sleep(100);
				}
			});
			// As a background thread it does not keep the process alive on exit.
			_worker.IsBackground = true;
			_worker.Start();
		}

		protected virtual void InternalMessageReceived(UdpClient socket, IPEndPoint ep, string msg)
		{
			var request = NetworkRequest.Deserialize(msg);
			OnRequestReceived(new UdpSource(socket, ep), request);
		}

		public override void Kill()
		{
			_run = false;
			_worker.Abort();
			_socket?.Close();
		}

		public static UdpServer Start(int port)
		{
			return new UdpServer(port);
		}

		public virtual void InvalidateCache()
		{
			// do nothing
		}
	}

	public class UdpSource : ISource
	{
		private readonly UdpClient _socket;
		private readonly IPEndPoint _ep;

		public UdpSource(UdpClient socket, IPEndPoint ep)
		{
			_socket = socket;
			_ep = ep;
		}

		public void Send(byte[] bytes)
		{
			_socket.Send(bytes, bytes.Length, _ep);
		}

		public string GetIp()
		{
			if (_socket.Client.LocalEndPoint is IPEndPoint ep)
			{
				return ep.Address.ToString();
			}

			return "";
		}
	}
}

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Helpers;
using NLog;

namespace MediaMonkey_Remote_Library.Communication.Server
{
	/// <summary>
	/// TCP Server
	/// </summary>
	public class TcpServer : AServer
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Incremented on each StartServer. A Listen loop exits once the ID it captured no longer
		/// matches, after its next accept returns.
		/// </summary>
		private int _runningID;
		private Thread _worker;

		public int Port { get; set; }

		private TcpListener _listener;

		private class StateObject
		{
			// Client  socket.
			public Socket WorkSocket;
			// Size of receive buffer.
			public const int BufferSize = 256;
			// Receive buffer.
			public byte[] Buffer;
			// Received data string.
			public StringBuilder Sb;
			public DateTime LastAction;
			/// <summary>
			/// Used only to tell connections apart in the log.
			/// </summary>
			public int ID;
			private static int _id;

			public StateObject(Socket socket)
			{
				WorkSocket = socket;
				Buffer = new byte[BufferSize];
				ID = _id++;
				Sb = new StringBuilder();
				LastAction = DateTime.Now;
			}

			internal void Reset()
			{
				LastAction = DateTime.Now;
				Sb.Clear();
				Buffer = new byte[BufferSize];
			}
		}

		private TcpServer(int port = 12511)
		{
			StartServer(port);
		}

		public void StartServer(int port)
		{
			logger.Debug($"Starting server at port {port}");
			Port = port;
			_runningID++;
			var locIP = IPAddress.Any;
			_listener = new TcpListener(locIP, port);
			logger.Debug($"Going to start the listener now.");
			_listener.Start();
			logger.Debug($"Did it!");
			_worker = new Thread(Listen);
			_worker.Start();
		}

		public override void Kill()
		{
			_listener?.Stop();
		}

		/// <summary>
		/// AcceptSocket blocks. Kill stops the listener, which makes AcceptSocket throw
		/// SocketException and ends the loop.
		/// </summary>
		private void Listen()
		{
			var id = _runningID;
			do
			{
				logger.Debug($"Listening ({id}) ...");
				try
				{
					BeginReceive(_listener.AcceptSocket());
				}
				catch (SocketException e)
				{
					logger.Error(e, $"Listener ({id}) failed.");
					break;
				}
				Thread.Sleep(50);
			} while (id == _runningID);
			logger.Debug($"Listener {id} exited.");
		}

		/// <summary>
		/// Receives data from someone.
		/// </summary>
		/// <param name="client"></param>
		private void BeginReceive(Socket client)
		{
			var state = new StateObject(client);
			try
			{
				client.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
			}
			catch (Exception e)
			{
				logger.Error(e, "Receive");
			}
		}

		/// <summary>
		/// Clears the buffer and text before waiting again, so one connection carries many
		/// newline-terminated requests in turn.
		/// </summary>
		private void BeginReceive(StateObject state)
		{
			state.Reset();
			try
			{
				state.WorkSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
			}
			catch (Exception e)
			{
				logger.Error(e, "BeginReceive(StateObject)");
			}
		}

		private void ReceiveCallback(IAsyncResult ar)
		{
			try
			{
				// Retrieve the state object and the handler socket
				// from the asynchronous state object.
				var state = (StateObject)ar.AsyncState;
				var handler = state.WorkSocket;
				
				logger.Debug($"Got receive callback from {state.ID}");

				// Read data from the client socket. 
				int bytesRead = handler.EndReceive(ar);

				// Data arrives in 256-byte chunks. A request is complete only once the accumulated
				// text ends with "\n".
				if (bytesRead > 0)
				{
					// There  might be more data, so store the data received so far.
					state.Sb.Append(Encoding.UTF8.GetString(state.Buffer, 0, bytesRead));

					//	Check for end-of-file tag. If it is not there, read more data.
					if (!state.Sb.ToString().EndsWith("\n"))
					{
						// Not all data received. Get more.
						handler.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0,
							ReceiveCallback, state);
					}
					else
					{
						// All the data has been read from the 
						// client.
						Received(state);
					}
				}
				else
				{
					Received(state);
				}
			}
			catch (Exception e)
			{
				logger.Error(e, "ReceiveCallback");
				(ar.AsyncState as StateObject)?.WorkSocket.Close();
			}
		}

		private void Received(StateObject state)
		{
			if (state.Sb == null || state.Sb.Length == 0)
			{
				logger.Warn("Got empty state. Iffy.");
				// Nothing more comes from a client that closed its side.
				state.WorkSocket.Close();
				return;
			}
			// All newlines are removed, so several requests read together become adjacent JSON
			// objects. Deserialize keeps only the first.
			InternalMessageReceived(state, state.Sb.ToString().Replace("\n", ""));
		}

	    private void InternalMessageReceived(StateObject state, string msg)
	    {
	        var request = NetworkRequest.Deserialize(msg);
	        OnRequestReceived(new TcpSource(state.WorkSocket), request);

	        // Waits for the next request on the same socket after handing this one off.
	        BeginReceive(state);
	    }

	    public static TcpServer Start(int port)
		{
			return new TcpServer(port);
		}
	}
}

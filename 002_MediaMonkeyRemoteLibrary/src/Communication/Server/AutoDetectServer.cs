/*
 * Answers UDP discovery messages on two ports. A message starting with "12" gets a cached
 * connection string, rebuilt after five minutes or by InvalidateCache. These replies are throttled
 * to one every two seconds across both servers, because the fields are static. Other messages must
 * carry a '?'-separated second field and get IPHelper.GetMac of that field.
 */
using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MediaMonkey_Remote_Library.Communication.Helpers;

namespace MediaMonkey_Remote_Library.Communication.Server
{
	/// <summary>
	/// UDP auto-detection server
	/// </summary>
	public class AutoDetectServer : UdpServer
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private AutoDetectServer(IPAddress ip, int port = 12512) : base(ip, port)
		{
			CheckCache();
		}

		private static string _replyAdvanced = null;
		private static DateTime _replyCalculationTime = DateTime.MinValue;
		private static DateTime _lastAutoDetect = DateTime.MinValue;

		/// <summary>
		/// Starts the auto-detection servers.
		/// </summary>
		/// <returns></returns>
		public static AutoDetectServer[] StartAutoDetectServers()
		{
			return new[]{new AutoDetectServer(IPAddress.Broadcast, 12512),
			new AutoDetectServer(IPAddress.Broadcast, 24512)};
		}

		protected override void InternalMessageReceived(UdpClient socket, IPEndPoint ep, string msg)
		{
			// Cache
			CheckCache();
			var reply = "";
			if (msg.StartsWith("12"))
			{
				// With a reply at t = 0 s, a request at t = 1.5 s is dropped silently and one at t
				// = 2.1 s is answered.
				if (DateTime.Now.Subtract(_lastAutoDetect).TotalSeconds < 2)
				{
					logger.Warn("Skipped autodetect reply to let others in.");
					return;
				}
				reply = _replyAdvanced;
				_lastAutoDetect = DateTime.Now;
			}
			else
			{
				var parts = msg.Split('?');
				// A message without '?' splits into one part and is dropped here, before parts[1]
				// is read.
				if (parts.Length < 2)
				{
					logger.Warn("Ignored malformed autodetect request.");
					return;
				}
				reply = IPHelper.GetMac(parts[1]);
			}
			var buffer = Encoding.ASCII.GetBytes(reply);
			socket.Send(buffer, buffer.Length, ep);
			logger.Debug($"Autodetect server sent this: {Encoding.ASCII.GetString(buffer)}");
		}

		protected void CheckCache()
		{
			if (_replyAdvanced == null || DateTime.Now.Subtract(_replyCalculationTime).TotalMinutes > 5)
			{
				InvalidateCache();
			}
		}

		public override void InvalidateCache()
		{
			_replyAdvanced = IPHelper.GenerateConnectionString();
			_replyCalculationTime = DateTime.Now;
		}
	}
}

/*
 * Gives WebClient a per-request timeout in milliseconds by setting it on each WebRequest the base
 * class creates. The parameterless constructor uses 60000, which is one minute.
 */
using System;
using System.Net;

namespace MediaMonkey_Remote_Library.Communication.Network
{
	/// <summary>
	/// Web client with a configurable request timeout.
	/// </summary>
	public class TimedWebClient : WebClient
	{
		public int Timeout { get; set; }

		public TimedWebClient() : this(60000)
		{
		}

		public TimedWebClient(int timeout)
		{
			Timeout = timeout;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (request != null)
			{
				request.Timeout = Timeout;
			}
			return request;
		}
	}
}

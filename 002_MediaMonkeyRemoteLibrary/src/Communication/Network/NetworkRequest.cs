using System;
using NLog;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using MediaMonkey_Remote_Library.Communication.Server;
using Newtonsoft.Json.Linq;
using System.Text;

namespace MediaMonkey_Remote_Library.Communication.Network
{
	/// <summary>
	/// Built from JSON with single-letter keys; the JsonProperty names are the wire format.
	/// </summary>
	public class NetworkRequest
	{
		[JsonProperty("c")]
		public Commands Command{ get; private set; }

		[JsonProperty("cv")]
		public int CommunicationVersion { get; private set; }

		[JsonProperty("av")]
		public string AppVersion { get; private set; }

		[JsonProperty("a")]
		public string[] Arguments { get; private set; }

		[JsonProperty("ns")]
		public bool RequestNewStatus { get; set; }

		public int ArgumentCount => Arguments.Length;

		public int RequestLength { get; set; }

		public bool Finished { get; set; }
		public bool Valid { get; private set; }

		public ISource Source { get; set; }

		[JsonProperty("id")]
		public string Uuid { get; set; }
		
		public bool HasUuid => !String.IsNullOrWhiteSpace(Uuid);

		/// <summary>
		/// Marker to quickly check if a request has already got a JSON package while processing
		/// </summary>
		[JsonProperty("j")]
		public JObject Json { get; set; }

		/// <summary>
		/// To remember what entire request (that could contain several commands) brought us here - mainly for later analysis.
		/// </summary>
		public string OriginalRequest { get; set; }
		
		[JsonProperty("nr")]
		public bool NeedsNoReply { get; set; }

		/// <summary>
		/// When the request was received by the program.
		/// </summary>
		public DateTime ReceptionTime { get; set; }

		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Returns -1 when the argument is not an integer, so this cannot be told apart from a
		/// literal "-1". An index past the end throws.
		/// </summary>
		public int GetArgumentAsInt(int index)
		{
			if (!int.TryParse(Arguments[index], out var res))
			{
				return -1;
			}

			return res;
		}

		private NetworkRequest()
		{
			Json = null;
		}

		public override string ToString()
		{
			return $"{Command}({(Arguments == null ? "null" : String.Join(", ", Arguments))}); valid: {Valid}, rns: {RequestNewStatus}";
		}

		/// <summary>
		/// Failures are caught and turned into a request with Valid false, so the result is never
		/// null.
		/// </summary>
		public static NetworkRequest Deserialize(string serialized)
		{
			NetworkRequest req = null;
			try
			{
				req = JsonConvert.DeserializeObject<NetworkRequest>(serialized);
				req.RequestLength = serialized.Length;
				req.OriginalRequest = serialized;
				req.Valid = true;
			}
			catch (Exception e)
			{
				// Old syntax
				if (serialized.StartsWith("v?"))
				{
					try
					{
						return DeprecatedRequest(serialized);
					}
					catch (Exception)
					{
						return Invalid();
					}
				}
				try
				{
					// There is a very annoying bug in JSON.net 12 that makes it crash when there is more than one JSON in the receive buffer.
					// If our error matches this bug we obtain the position of the second JSON (the end of the first one) in order to make it work.
					if (e is JsonReaderException && e.Message.StartsWith("Additional text encountered after finished reading JSON content:"))
					{
						// Example: a message ending "position 42." splits to "42.", the dot is
						// removed, and the first 42 characters are parsed again. Anything after
						// the first JSON object is dropped.
						return Deserialize(serialized.Substring(0, int.Parse(Regex.Split(e.Message, "position ")[1].Replace(".", "").Trim())));
					}
				}
				catch (Exception f)
				{
					logger.Warn(f, "Failed to parse first part of multiple JSON requests.");
					// ignored, no extra try at this
				}

				// req is only non-null here if deserializing worked and a later assignment threw.
				if (req == null)
				{
					req = new NetworkRequest();
				}
				req.Valid = false;
	            logger.Error(e, "Failed to parse request.");
			}
			return req;
		}

		private static NetworkRequest DeprecatedRequest(string serialized)
		{
			// "v?10?abc" gives split[1] = "10" and split[2] = "abc". With fewer than three parts,
			// indexing throws and the caller returns Invalid().
			var split = serialized.Split('?');
			var commVersion = -1;
			// TryParse sets the out value to 0 on failure, so an unparsable version ends up 0, not
			// -1.
			Int32.TryParse(split[1], out commVersion);
			return new NetworkRequest
			{
				AppVersion = split[2],
				Arguments = new string[0],
				Command = Commands.TooOldClient,
				CommunicationVersion = commVersion,
				Valid = false,
			};
		}
		
		private static NetworkRequest Invalid()
		{
			return new NetworkRequest
			{
				AppVersion = "Unknown, probably too old.",
				Arguments = new string[0],
				Command = Commands.InvalidClient,
				CommunicationVersion = -1,
				Valid = false,

			};
		}

		public void ReplyInvalid(string msg = "")
		{
			var resp = JsonNetworkResponse.Create(this);
			resp.SetError(string.IsNullOrEmpty(msg) ? "Invalid command. Could mean that update is needed, see remote-app.example/Version" : msg);
			// Overrides the Failure status that SetError just set.
			resp.Status = NetworkStatus.InvalidCommand;
			resp.Reply();
		}

		public void ReplyError(string errorMessage, NetworkStatus status = NetworkStatus.Failure)
		{
			var resp = JsonNetworkResponse.Create(this);
			resp.SetError(errorMessage);
			resp.Status = status;
			resp.Reply();
			logger.Warn($"RequestError: '{errorMessage}'.");
		}

		public void ReplyNoMediaMonkey()
		{
			ReplyError("Couldn't find a running instance of MediaMonkey.", NetworkStatus.NoMediaMonkey);
		}

		public void ReplyMediaMonkey4Client()
		{
			ReplyError("The MMRemote4 app cannot work with an MMRemote5 server. Use MMRemote4 for MediaMonkey 4, or MMRemote5 for MediaMonkey 5.");
		}

		public void ReplyClientOutOfDate(int comVersion = 0)
		{
			
			var msg = $"Server and app versions are different. Please make sure both are updated! See remote-app.example/Version";
			// Hacky old, fail: MMRemote4 can still handshake, but not if its JSON will be parsed as JSON!!
			if (comVersion > 0 && comVersion < 11)
			{
				SendData(string.Join("€", new[] {"v", "10", 111.ToString(), "1", "0", true.ToString(), "", "", "0", "e" }));
				SendData($"<DSH>{msg}");
				Finish();
				return;
			}

			var resp = JsonNetworkResponse.Create(this);
			resp.SetError(msg);
			resp.Status = NetworkStatus.Failure;
			resp.Reply();
		}

		public void ReplyAll(string msg)
		{
			if (!string.IsNullOrEmpty(msg))
			{
				SendData(msg);
			}
			Finish();
		}

		/// <summary>
		/// Every reply path ends here. "&lt;EOF&gt;" is the terminator, and it is sent at most once
		/// per request.
		/// </summary>
		public void Finish()
		{
			if (Finished)
				throw new InvalidOperationException("Request already finished.");
	        SendData("<EOF>");
	        Finished = true;
	    }

		public void SendData(string msg)
		{
			SendBytes(Encoding.UTF8.GetBytes(msg));
			// Only the first 500 characters are logged. The byte count sent is the UTF-8 length,
			// which can exceed msg.Length.
			if (msg.Length < 500)
			{
				logger.Debug($"Sent: {msg}");
			}
			else
			{
				logger.Debug($"Sent: {msg.Substring(0, 500)}");
			}
		}

		public void SendBytes(byte[] msg)
		{
			Source.Send(msg);
			MMRS.Instance.Stats.BytesSent += msg.Length;
			logger.Debug($"Sent: {msg.Length} bytes.");
		}
		

	}
}

/*
 * Builds one compact JSON reply for a NetworkRequest by writing short keys into a single JObject,
 * then sends it through that request. Create stamps the version fields and a Success status, and
 * the Set methods add data, a status, a message or an error. Reply serializes the object and then
 * finishes the request; the body is skipped when the request asked for no reply. SetError also
 * switches the status to Failure, so a caller wanting another status must set it after SetError,
 * as ReplyError does.
 */
using System.Collections.Generic;
using System.Linq;
using MediaMonkey_Remote_Library.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.Communication.Network
{
	public class JsonNetworkResponse
	{
		private readonly JObject _json = new JObject();

		public NetworkRequest Request { get; set; }

		public int CommunicationVersion
		{
			get => _json.Value<int>("cv");
			set => _json["cv"] = value;
		}

		public string ServerVersion
		{
			get => _json.Value<string>("sv");
			set => _json["sv"] = value;
		}

		public int SimpleServerVersion
		{
			get => _json.Value<int>("ssv");
			set => _json["ssv"] = value;
		}

		public NetworkStatus Status
		{
			get => _json.Value<NetworkStatus>("s");
			set => _json["s"] = (int)value;
		}

		private JsonNetworkResponse()
		{
			CommunicationVersion = 100;
			ServerVersion = MMRS.Version;
			SimpleServerVersion = 111;
			Status = NetworkStatus.Success;
		}

		public static JsonNetworkResponse Create(NetworkRequest req)
		{
			return new JsonNetworkResponse
			{
				Request = req
			};
		}

		public void AskForData(ServerCommand cmd, string id)
		{
			_json["c"] = (int)cmd;
			_json["scid"] = id;
		}
		
		/// <summary>
		/// Finish throws if the request is already finished, so a request can be replied to only
		/// once.
		/// </summary>
		public void Reply()
		{
			if (!Request.NeedsNoReply)
			{
				Request.SendData(_json.ToString(Formatting.None));
			}

			Request.Finish();
		}

		public void SetData(object data)
		{
			SetJson("d", data);
		}

		public void SetData(IEnumerable<IJsonSerializable> nodes, bool includeCount = false)
		{
			var arr = nodes.Select(p => p.GetJson()).ToArray();
			SetJson("d", arr);
			if (includeCount) SetJson("count", arr.Length);
		}

		public void SetStatus(object data)
		{
			SetJson("ns", data);
		}

		public void SetMessage(string msg)
		{
			_json["m"] = msg;
		}

		public void SetError(string msg)
		{
			_json["e"] = msg;
			Status = NetworkStatus.Failure;
		}

		public override string ToString()
		{
			return $"{Request.Command} => {_json}";
		}

		public void SetJson(string name, object data)
		{
			_json[name] = JToken.FromObject(data);
		}
	}
}

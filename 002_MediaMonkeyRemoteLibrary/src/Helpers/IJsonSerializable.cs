/*
 * Implemented by types that can render themselves as a Json.NET JObject.
 */
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.Helpers
{
	public interface IJsonSerializable
	{
		JObject GetJson();
	}
}

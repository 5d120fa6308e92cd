/*
 * Typed shortcuts for reading JObject properties, mostly through Value<T>. Has checks only that
 * the property exists, even when its value is null. GetJsonOrDefault returns null when the key is
 * absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.Helpers
{
    public static class JsonExtensions
    {
        public static int GetInt(this JObject json, string key)
        {
            return json.Value<int>(key);
        }
        public static string GetString(this JObject json, string key)
        {
            return json.Value<string>(key);
        }
        public static JObject GetJsonOrDefault(this JObject json, string key)
        {
            if (!json.Has(key))
            {
                return null;
            }
            return json.Value<JObject>(key);
        }
        public static char GetChar(this JObject json, string key)
        {
            // Returns the first character of the string value; an empty string throws
            // IndexOutOfRangeException.
            return json.Value<string>(key)[0];
        }
        public static bool GetBool(this JObject json, string key)
        {
            return json.Value<bool>(key);
        }
        public static bool Has(this JObject json, string key)
        {
            return json.Property(key) != null;
        }
        public static IEnumerable<T> GetMany<T>(this JObject json, string key)
        {
            // The array is serialized and then deserialized into List<T>, so T's Json.NET
            // attributes and the default settings apply to each element.
            return JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(json.Value<JArray>(key)));
        }
    }
}

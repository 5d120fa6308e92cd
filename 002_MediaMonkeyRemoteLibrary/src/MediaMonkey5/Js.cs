/*
 * Builds JavaScript literal text from C# values for script code assembled as strings: numbers and
 * booleans as they are, strings in escaped single quotes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public static class Js
    {
        public static string ToJs(IEnumerable<int> arr) => "[" + string.Join(",", arr) + "]";
        /// <summary>
        /// With quotes set to false the items are inserted raw and unescaped, so they must already
        /// be valid JavaScript.
        /// </summary>
        public static string ToJs(IEnumerable<string> arr, bool quotes = true) => "[" + string.Join(",", arr.Select(p => quotes ? "'" + Escape(p) + "'" : p)) + "]";
        /// <summary>
        /// A null string becomes '' because string concatenation treats null as empty.
        /// </summary>
        public static string ToJs(string s) => "'" + Escape(s) + "'";

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length + 8);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // U+2028 and U+2029 end a line inside older JavaScript string literals, so
                    // they are escaped as well.
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int) c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
        public static string ToJs(bool b) => b ? "true" : "false";
        internal static string ToString(bool value)
        {
            // Gives the same "true" or "false" as ToJs(bool).
            return value.ToString().ToLower();
        }
    }
}

using System;
using System.Globalization;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.Library
{
    /// <summary>
    /// One entry of a library listing or of the now-playing list. The helper script sends nodes
    /// with these property names, and the client gets and sends back the same keys.
    /// </summary>
    public class LibraryNode : IJsonSerializable
    {
        public string Title { get; set; }
        public string ID { get; set; }
        public DataType DataType { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get; set; }
        public string Length { get; set; }
        public int NumericLength { get; set; }
        public int Rating { get; set; }
        public int Index { get; set; }
        public string ArtHash { get; set; }
        public string AlbumId { get; set; }
        public JObject AdditionalData { get; set; }

        /// <summary>
        /// The album-art path reported by the helper script; only its hash is kept and sent.
        /// </summary>
        public string ArtPath
        {
            set => ArtHash = MMRS.Instance.Controller.ArtBuffer.HandleArtPath(value);
        }

        /// <summary>
        /// Dates are integers YYYYMMDD whose month and day may be 0: 20050000 reads as 2005-01-01.
        /// Empty, -1 and dates without a year give false.
        /// </summary>
        public static bool ParseDate(string date, out DateTime dateTime)
        {
            dateTime = DateTime.MinValue;
            if (!int.TryParse(date, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) || d / 10000 < 1)
            {
                return false;
            }
            dateTime = new DateTime(Math.Min(d / 10000, 9999), Math.Min(Math.Max(d / 100 % 100, 1), 12), 1);
            dateTime = dateTime.AddDays(Math.Min(Math.Max(d % 100, 1), DateTime.DaysInMonth(dateTime.Year, dateTime.Month)) - 1);
            return true;
        }

        /// <summary>
        /// Milliseconds as m:ss, or h:mm:ss from an hour on: 215000 gives 3:35.
        /// </summary>
        public static string ParseTime(int ms)
        {
            var t = TimeSpan.FromMilliseconds(ms);
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        }

        public static LibraryNode FromJson(JObject json)
        {
            return json?.ToObject<LibraryNode>();
        }

        public JObject GetJson()
        {
            return JObject.FromObject(this);
        }
    }
}

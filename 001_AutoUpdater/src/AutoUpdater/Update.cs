/*
 * Downloads an XML update description from a URL and exposes its child elements as typed values.
 * The download and parse happen once, in the constructor: any failure is kept in Error and leaves
 * Loaded false, so callers check Loaded instead of catching. Each property reads the stored XML
 * again on every access. When no XML is held, string properties return null, SimpleVersion returns
 * 0 and the collections return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MediaMonkey_Remote_Library.Communication.Network;

namespace AutoUpdater
{
    public class Update
    {
        private XElement _xml;
        public bool Loaded { get; private set; }

        #region Properties
        public string AppName { get { return Read("appname"); } }
        public string UpdateUrl { get { return Read("updateUrl"); } }
        public string InstallerUrl { get { return Read("installerurl"); } }
        public string Url { get { return Read("url"); } }
        public string FileLocation { get { return Read("filelocation"); } }
        public string Version { get { return Read("version"); } }
        /// <summary>
        /// A missing element becomes "0", so SimpleVersion is 0. A value that is not an integer
        /// makes int.Parse throw FormatException.
        /// </summary>
        public int SimpleVersion { get { return int.Parse(Read("simpleversion") ?? "0"); } }
        public string Updated { get { return Read("updated"); } }
        public string MainFile { get { return Read("mainfile"); } }

        public DateTime TimeOfCheck { get; private set; }
        /// <summary>
        /// Each call builds a new lazy query over the XML, so enumerating it twice reads the
        /// elements twice.
        /// </summary>
        public IEnumerable<string> Files { get { return _xml?.Element("files").Elements("file").Select(p => p.Value); } }
        public IEnumerable<string> Kills { get { return _xml?.Element("kills").Elements("kill").Select(p => p.Value); } }

        public Dictionary<string, string> Messages
        {
            get
            {
                if (_xml == null)
                    return null;

                // Only messages with a version attribute are keyed by that attribute's text. Two
                // messages with the same version make ToDictionary throw ArgumentException.
                var dict =
                    _xml.Element("messages")
                        .Elements("message")
                        .Where(p => p.Attribute("version") != null)
                        .ToDictionary(p => p.Attribute("version").Value, p => p.Value);

                // The first message without a version attribute becomes the fallback under the key
                // "def". If a versioned message already uses "def" as its key, Add throws.
                var default_message =
                    _xml.Element("messages").Elements("message").FirstOrDefault(p => p.Attribute("version") == null);

                if (default_message != null)
                    dict.Add("def", default_message.Value);

                return dict;
            }
        }
        #endregion

        #region Exceptions
        public Exception Error { get; set; }
        #endregion

        private string Read(string id)
        {
            if (_xml != null)
                return ReadString(_xml, id);
            else
                return null;
        }

        private string ReadString(XElement xml, string id)
        {
            var element = xml?.Element(id);
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// After this call every string property returns null, SimpleVersion returns 0, and Files,
        /// Kills and Messages return null.
        /// </summary>
        public void Invalidate()
        {
            _xml = null;
            Loaded = false;
        }

        public Update(string xmlUrl)
        {
            try
            {
                // Uses a 5000 ms request timeout.
                var doc = new TimedWebClient(5000).DownloadString(xmlUrl);
                _xml = XElement.Parse(doc);

                TimeOfCheck = DateTime.Now;
                Loaded = true;
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        /// <summary>
        /// Compares plain integers, so a SimpleVersion of 12 against a current version of 11
        /// returns true, and an equal version returns false.
        /// </summary>
        public bool UpdateAvailable(int currentVersion)
        {
            return SimpleVersion > currentVersion;
        }

        /// <summary>
        /// Returns the message for this exact version first, then the "def" fallback, then a fixed
        /// text. If messages exist for version 5 plus a default, 5 gets its own text and 6 gets the
        /// default. When nothing is loaded the result is "".
        /// </summary>
        public string GetMessage(int simpleVersion)
        {
            if (Messages == null)
                return "";

            var msg = Messages.ContainsKey("def") ? Messages["def"] : "No information available.";

            if (Messages.ContainsKey(simpleVersion.ToString()))
                msg = Messages[simpleVersion.ToString()];

            return msg;
        }

    }
}

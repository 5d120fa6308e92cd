/*
 * Server settings read from settings.json in the data folder and written back as indented JSON.
 * Load starts from the property defaults, lets the file overwrite whatever it names, and falls
 * back to plain defaults when reading or parsing fails. It then makes sure UniqueId is set, saving
 * at once when it has to create one.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace MediaMonkey_Remote_Library.Settings
{
    /// <summary>
    /// The server's settings, kept in settings.json in the data folder.
    /// </summary>
    public class Config
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public int Port { get; set; } = 12511;
        public bool AllowTcp { get; set; } = true;
        public string ServerName { get; set; } = Environment.MachineName;
        public string UniqueId { get; set; }
        public bool SendFolderData { get; set; } = true;
        public bool SendArt { get; set; } = true;
        public bool CompressArt { get; set; } = true;
        public string MediaMonkeyPath { get; set; } = "";
        public string MediaMonkeyParameters { get; set; } = "";

        /// <summary>
        /// Where the update information is read; empty means no updates.
        /// </summary>
        public string UpdateUrl { get; set; } = "";

        public static Config Load()
        {
            Config config;
            try
            {
                config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(Paths.DataFile("settings.json"), Encoding.Default));
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to load settings.");
                // A missing file on first run also ends here, and the UniqueId step below then
                // writes the first settings.json.
                config = new Config();
            }
            if (string.IsNullOrEmpty(config.UniqueId))
            {
                config.UniqueId = Guid.NewGuid().ToString();
                config.Save();
            }
            return config;
        }

        public void Save()
        {
            // Uses the same Encoding.Default as Load, so the text reads back as written.
            File.WriteAllText(Paths.DataFile("settings.json"), JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.Default);
        }
    }
}

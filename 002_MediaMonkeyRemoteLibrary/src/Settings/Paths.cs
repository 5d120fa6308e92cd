/*
 * Resolves paths inside the per-user application-data folder the server uses.
 */
using System;
using System.IO;

namespace MediaMonkey_Remote_Library.Settings
{
    /// <summary>
    /// The server's data folder, the one the updater writes restart.txt to.
    /// </summary>
    public static class Paths
    {
        public static string DataFolder
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MMRemote5 Server");
                // Does nothing when the folder exists, so every use of DataFolder, DataFile or
                // Logfolder makes sure it is there; the Logs subfolder itself is not created.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string Logfolder => Path.Combine(DataFolder, "Logs");

        public static string DataFile(string name)
        {
            return Path.Combine(DataFolder, name);
        }
    }
}

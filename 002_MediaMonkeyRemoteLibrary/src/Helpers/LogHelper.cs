/*
 * Sets up NLog in code and replaces LogManager.Configuration, so loggers write to these targets
 * only after Init runs. Both targets share one layout: time, message and the full exception. The
 * console takes Trace and above, the file Debug and above.
 */
using System.IO;
using MediaMonkey_Remote_Library.Settings;
using NLog;
using NLog.Targets;
using Layout = NLog.Layouts.Layout;

namespace MediaMonkey_Remote_Library.Helpers
{
    public static class LogHelper
    {
        public static void Init()
        {
            var config = new NLog.Config.LoggingConfiguration();

            string dir = Paths.Logfolder;

            // Creates the log folder if it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(dir);
            var logfile = new FileTarget("logfile")
            {
                FileName = Path.Combine(dir, "${shortdate}.txt"),
                
                ConcurrentWrites = false,
                ArchiveOldFileOnStartup = false,
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 10,

                KeepFileOpen = true,
                OpenFileCacheTimeout = 30,

                Layout = Layout.FromString("${longdate} ${message} ${exception:format=tostring}")
            };
            var logconsole = new ConsoleTarget("logconsole")
            {
                Layout = Layout.FromString("${longdate} ${message} ${exception:format=tostring}")
            };

            config.AddRule(LogLevel.Trace, LogLevel.Fatal, logconsole, "*");
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");

            LogManager.Configuration = config;
        }
    }
}

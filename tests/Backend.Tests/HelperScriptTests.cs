using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using MediaMonkey_Remote_Library.Communication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The helper script that the server injects into MediaMonkey, through the real server and the MediaMonkey stand-in.
    /// </summary>
    public class HelperScriptTests
    {
        private static Process StartMediaMonkey()
        {
            var dir = Path.Combine(ServerProcess.Root, "stubs", "MediaMonkey");
            var exe = Path.Combine(dir, "bin", "Debug", "net10.0", "MediaMonkey");
            if (!File.Exists(exe))
            {
                using (var build = Process.Start(new ProcessStartInfo("dotnet", "build -v q " + ServerProcess.Quote(dir)) { UseShellExecute = false }))
                    Assert.True(build.WaitForExit(300000) && build.ExitCode == 0, "the MediaMonkey stand-in does not build");
            }
            var mm = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true });
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                ServerProcess.WaitFor(() => { try { return http.GetStringAsync("http://127.0.0.1:9222/json").Result.Contains("mainwindow"); } catch (AggregateException) { return false; } }, 30);
            }
            return mm;
        }

        [Fact]
        public void BrowsesAPlaylistAndPlaysIt()
        {
            var mm = StartMediaMonkey();
            try
            {
                using (var server = new ServerProcess())
                {
                    JObject Request(Commands c, JObject json, params string[] args) =>
                        server.Request(new JObject { ["c"] = (int)c, ["a"] = new JArray(args), ["j"] = json });
                    ServerProcess.WaitFor(() => Request(Commands.GetStatus, new JObject()).Value<int>("s") == 0, 30);

                    // "Road Trip": two child playlists, then its own track.
                    var nodes = (JArray)Request(Commands.GetLibraryContents, new JObject { ["type"] = 2, ["id"] = "2", ["count"] = 0 })["d"];
                    Assert.Equal(new[] { "Morning Drive", "Night Drive", "Salt and Iron" }, nodes.Select(n => n.Value<string>("Title")));
                    Assert.Equal(new[] { 2, 2, 0 }, nodes.Select(n => n.Value<int>("DataType")));
                    Assert.Equal("3:53", nodes[2].Value<string>("Length"));

                    // "Favourites" (songs 3, 7, 11, 4) played now.
                    Assert.Equal("Playing 4 tracks.", Request(Commands.PlayLibraryNode, new JObject(), "2", "1").Value<string>("m"));
                    var status = (JObject)Request(Commands.GetStatus, new JObject())["ns"];
                    Assert.Equal(4, status.Value<int>("l"));
                    Assert.Equal(3, status.Value<int>("cid"));
                }
            }
            finally
            {
                if (!mm.HasExited) mm.Kill();
                mm.WaitForExit(5000);
            }
        }
    }
}

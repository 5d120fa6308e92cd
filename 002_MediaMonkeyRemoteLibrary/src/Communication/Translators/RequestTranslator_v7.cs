/*
 * Turns each network request into an action on the MediaMonkey controller and sends back a JSON
 * response. Translate builds a default "Ok." response, registers the client, checks the
 * MediaMonkey connection for commands that need it and checks permissions, then dispatches on the
 * command; an exception thrown by a command becomes the error text of the response. Unless the
 * request already replied, it can attach a fresh player status from CreateStatus and then replies
 * through Reply, which hands the response to CommandOverride handlers instead of sending it when
 * any are attached. Album art goes through ResizeWithin and ImageToByte2 to become base64 JPEG
 * data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.Communication.Helpers;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Enums;
using MediaMonkey_Remote_Library.Helpers;
using MediaMonkey_Remote_Library.Library;
using MediaMonkey_Remote_Library.MediaMonkey;
using MediaMonkey_Remote_Library.Plugins;
using MediaMonkey_Remote_Library.Windows;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MediaMonkey_Remote_Library.Communication.Translators
{
    public class RequestTranslator_v7
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used by every command. It can be null at construction; Translate then creates one the
        /// first time a MediaMonkey command arrives, but still answers that request as having no
        /// MediaMonkey.
        /// </summary>
        private Controller _controller;

        /// <summary>
        /// Maps each of the 39 characters of the digits, A–Z and ÆØÅ to its position in that
        /// string, so '0' is 0, 'A' is 10 and 'Å' is 38; CharValueOf reads it.
        /// </summary>
        private Dictionary<char, int> _charValues;

        /// <summary>
        /// When any handler is attached, Reply passes the finished response to it instead of
        /// sending it, both for the permission-denied reply and for the normal reply at the end of
        /// Translate.
        /// </summary>
        public event Action<JsonNetworkResponse> CommandOverride;

        public RequestTranslator_v7(Controller controller)
        {
            _controller = controller;
            _charValues = new Dictionary<char, int>();
            string s = "0123456789" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "ÆØÅ";
            foreach (var item in s)
            {
                // The current count is the next position, which gives each character its index in
                // the string; a repeated character would make Add throw.
                _charValues.Add(item, _charValues.Count);
            }
        }

        /// <summary>
        /// Handles one request end to end; with this attribute the catch blocks below can also
        /// receive corrupted-state exceptions on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public async Task Translate(NetworkRequest req)
        {
            logger.Debug("Request redirected to v7.");
            JsonNetworkResponse resp = JsonNetworkResponse.Create(req);
            // Commands that set no data of their own still reply with this text.
            resp.SetData("Ok.");

            MMRS.Instance.Translator.HandleServerCommand(resp);
            // The client returned here supplies the permissions checked below and used by
            // GetStatus, GetServerInfo, GetRootLibraryNodes and GetPermissions.
            RemoteClient client = MMRS.Instance.Clients.IncomingRequest(req, resp);
            if (CommandHelper.NeedsMediaMonkey(req.Command))
            {
                // A missing controller or a failed connection check starts a search for
                // MediaMonkey and answers with the no-MediaMonkey reply at once; the command
                // itself is not run or retried.
                if (_controller == null || !await _controller.MM5Conn.CheckConnection())
                {
                    if (_controller == null)
                    {
                        _controller = new Controller();
                    }
                    _controller.LookForMediaMonkey();
                    req.ReplyNoMediaMonkey();
                    return;
                }
            }
            // GetVersion and GetServerInfo skip the permission check, so a client can identify the
            // server before it has rights. A denied command replies with InvalidElevation, adds
            // read=0 when the client lacks read permission, and stops.
            if (req.Command != Commands.GetVersion && req.Command != Commands.GetServerInfo && !CommandHelper.CanExecute(client, req))
            {
                resp.Status = NetworkStatus.InvalidElevation;
                if (!client.Permissions.Read)
                {
                    resp.SetJson("read", 0);
                }
                Reply(resp);
                return;
            }
            try
            {
                switch (req.Command)
                {
                    case Commands.Play:
                        {
                            // Playback only starts when stopped or paused, so a repeated Play
                            // while playing does nothing; Pause below likewise acts only while
                            // playing and not paused.
                            if (!_controller.Player5.IsPlaying || _controller.Player5.IsPaused)
                            {
                                await _controller.Player5.StartPlaybackAsync();
                            }
                            break;
                        }
                    case Commands.Pause:
                        {
                            if (_controller.Player5.IsPlaying && !_controller.Player5.IsPaused)
                            {
                                await _controller.Player5.PausePlaybackAsync();
                            }
                            break;
                        }
                    case Commands.Toggle:
                        await _controller.Player5.TogglePlaybackAsync();
                        break;
                    case Commands.ToggleShuffle:
                        // Each toggle reads the current state and sets its opposite.
                        await _controller.Player5.SetShuffleAsync(!_controller.Player5.IsShuffling);
                        break;
                    case Commands.ToggleContinuous:
                        await _controller.Player5.SetRepeatPlaylistAsync(!_controller.Player5.IsRepeatingPlaylist);
                        break;
                    case Commands.ToggleAutoDJ:
                        await _controller.Player5.SetAutoDjAsync(!_controller.Player5.IsAutoDj);
                        break;
                    case Commands.Stop:
                        await _controller.Player5.StopPlaybackAsync();
                        break;
                    case Commands.NextSong:
                        await _controller.Player5.NextTrackAsync();
                        break;
                    case Commands.PreviousSong:
                        await _controller.Player5.PreviousTrackAsync();
                        break;
                    case Commands.Playback:
                        // With two arguments, "secs" passes the second argument straight to
                        // SetTrackPositionAsync, "m" rewinds by that many milliseconds but not
                        // below 0 (rewinding 5000 at 3000 ms lands at 0), and "p" moves forward by
                        // it. Any other form, including one argument or an unknown first argument,
                        // treats the first argument as a percentage, so 25 becomes progress 0.25.
                        if (req.ArgumentCount == 2)
                        {
                            if (req.Arguments[0] == "secs")
                            {
                                await _controller.Player5.SetTrackPositionAsync(req.GetArgumentAsInt(1));
                                break;
                            }
                            if (req.Arguments[0] == "m")
                            {
                                int rewindMs = req.GetArgumentAsInt(1);
                                if (rewindMs > _controller.Player5.TrackPositionMs)
                                {
                                    rewindMs = _controller.Player5.TrackPositionMs;
                                }
                                await _controller.Player5.SetTrackPositionAsync(_controller.Player5.TrackPositionMs - rewindMs);
                                break;
                            }
                            if (req.Arguments[0] == "p")
                            {
                                await _controller.Player5.SetTrackPositionAsync(_controller.Player5.TrackPositionMs + req.GetArgumentAsInt(1));
                                break;
                            }
                        }
                        await _controller.Player5.SetProgressAsync(req.GetArgumentAsInt(0) / 100.0);
                        break;
                    case Commands.StopAfterCurrent:
                        // 1 turns stop-after-current on; any other number turns it off.
                        await _controller.Player5.SetStopAfterCurrentAsync(req.GetArgumentAsInt(0) == 1);
                        break;
                    case Commands.SetBalance:
                        // Clients send balance as 0..200 with 100 as centre, so 150 becomes 50 and a
                        // panning of 0.5; CreateStatus maps it back with Panning * 100 + 100.
                        await _controller.Player5.SetPanningAsync(req.GetArgumentAsInt(0) - 100);
                        break;
                    case Commands.SystemVolume:
                        // A failure here is logged and returned as an error text instead of
                        // reaching the outer catch, so the rest of Translate still runs.
                        try
                        {
                            _controller.Volume.SystemVolume = req.GetArgumentAsInt(0);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to set system volume.");
                            resp.SetError("Sorry, there are some occasional problems with system volume. Working on it!");
                        }
                        break;
                    case Commands.MMVolume:
                        // The argument is divided by 100, so 40 becomes 0.4.
                        await _controller.Player5.SetVolumeAsync(req.GetArgumentAsInt(0) / 100.0);
                        break;
                    case Commands.GetMacAddress:
                        resp.SetData(IPHelper.GetMac(req.Source.GetIp()));
                        break;
                    case Commands.GetServerInfo:
                        // The security text comes from GetShortSecurityDescription, which also
                        // copes with a null client.
                        resp.SetData(new
                        {
                            cn = Environment.MachineName,
                            mac = IPHelper.GetMac(req.Source.GetIp()),
                            ip = req.Source.GetIp(),
                            srvVer = MMRS.Version,
                            libv = 111,
                            cachev = 100,
                            uid = MMRS.Instance.Settings.UniqueId,
                            security = GetShortSecurityDescription(req, client)
                        });
                        break;
                    case Commands.SavePlaylist:
                        // A missing or empty name is rejected before reaching the playlist code.
                        if (req.ArgumentCount < 1 || string.IsNullOrEmpty(req.Arguments[0]))
                        {
                            resp.SetError("Invalid playlist name.");
                            break;
                        }
                        await _controller.CurrentlyPlaying.SaveCurrentlyPlaying(req.Arguments[0]);
                        break;
                    case Commands.MoveTo:
                        await _controller.CurrentlyPlaying.MoveTo(req.GetArgumentAsInt(0), req.GetArgumentAsInt(1));
                        break;
                    case Commands.RemoveByIndex:
                        // The second argument is the position and the first is passed as a string;
                        // a false result becomes an exception so the outer catch turns its message
                        // into the error reply.
                        if (!await _controller.CurrentlyPlaying.RemoveAt(req.GetArgumentAsInt(1), req.Arguments[0]))
                        {
                            throw new Exception("The song wasn't found at this position. Please try again.");
                        }
                        break;
                    case Commands.Duplicate:
                        await _controller.CurrentlyPlaying.DuplicateTo(req.Arguments[0], req.GetArgumentAsInt(1));
                        break;
                    case Commands.ClearPlaylist:
                        await _controller.Player5.ClearPlaylistAsync();
                        resp.SetMessage("Playlist cleared.");
                        break;
                    case Commands.RandomizeNowPlaying:
                        resp.SetMessage(await _controller.CurrentlyPlaying.RandomizeNowPlayingAsync());
                        break;
                    case Commands.UpdateClientInfo:
                        MMRS.Instance.Clients.SetData(req.Uuid, req.Json);
                        break;
                    case Commands.GetListsFromDB:
                        resp.SetData(await _controller.Library.GetListsFromDB());
                        break;
                    case Commands.GetConnectionString:
                        resp.SetData(IPHelper.GenerateConnectionString());
                        break;
                    case Commands.SetRating:
                        // One argument rates the currently playing track; two arguments rate the
                        // track given by the second argument with the rating from the first; any
                        // other count does nothing and the reply stays "Ok.".
                        if (req.Arguments.Length == 1)
                        {
                            await _controller.Library.SetRating(_controller.CurrentlyPlaying.CurrentlyPlayingId, req.GetArgumentAsInt(0));
                        }
                        else if (req.Arguments.Length == 2)
                        {
                            await _controller.Library.SetRating(req.GetArgumentAsInt(1), req.GetArgumentAsInt(0));
                        }
                        break;
                    case Commands.GetStatus:
                        resp.SetStatus(await CreateStatus(client));
                        break;
                    case Commands.GetMultipleSongDetails:
                        {
                            // Two arguments are passed as two ints to the now-playing list, one
                            // argument is split on commas for the library lookup, and any other
                            // count leaves the reply as "Ok.".
                            if (req.ArgumentCount == 2)
                            {
                                resp.SetData(await _controller.CurrentlyPlaying.GetTrackDetails(req.GetArgumentAsInt(0), req.GetArgumentAsInt(1)), includeCount: false);
                                break;
                            }
                            if (req.ArgumentCount == 1)
                            {
                                resp.SetData(await _controller.Library.GetSongList(req.Arguments[0].Split(',')), includeCount: false);
                                break;
                            }
                            break;
                        }
                    case Commands.GetMultipleSongDetailsByIndex:
                        // Each comma-separated value goes through int.Parse, so a non-number
                        // throws and becomes the error reply.
                        resp.SetData(await _controller.CurrentlyPlaying.GetTrackDetails(req.Arguments[0].Split(',').Select(int.Parse).ToList()), includeCount: false);
                        break;
                    case Commands.GetVersion:
                        // Replies with the text "100", not a number.
                        resp.SetData(100.ToString());
                        break;
                    case Commands.GetAlbumArtAsBytes:
                        // With art sending off, the data is the text "null" and no bitmap is read.
                        if (!MMRS.Instance.Settings.SendArt)
                        {
                            resp.SetData("null");
                            break;
                        }
                        req.GetArgumentAsInt(1);
                        string artHash = req.Arguments[0];
                        Bitmap bitmap = MMRS.Instance.Controller.ArtBuffer.GetBitmapForArtHash(artHash);
                        int width = -1;
                        int height = -1;
                        // "isList" asks for a fixed 70×70 box. "isCustom" reads the box from the
                        // arguments starting with "cw" and "ch" (so "cw300" gives 300) and shrinks
                        // it to the source size, so custom art is not enlarged. Otherwise width
                        // and height stay -1 and the image is sent at its own size.
                        if (req.Arguments.Contains("isList"))
                        {
                            width = 70;
                            height = 70;
                        }
                        else if (req.Arguments.Contains("isCustom"))
                        {
                            width = int.Parse(req.Arguments.First(p => p.StartsWith("cw")).Substring(2));
                            height = int.Parse(req.Arguments.First(p => p.StartsWith("ch")).Substring(2));
                            if (bitmap != null)
                            {
                                width = Math.Min(width, bitmap.Width);
                                height = Math.Min(height, bitmap.Height);
                            }
                        }
                        Bitmap resized = null;
                        // A box of 5 pixels or less in either direction, including the -1 default,
                        // skips resizing.
                        if (bitmap != null && width > 5 && height > 5)
                        {
                            bitmap = resized = ResizeWithin(bitmap, width, height);
                        }
                        byte[] artBytes = ImageToByte2(bitmap);
                        // Only the resized copy is this request's own; the cached bitmap stays.
                        resized?.Dispose();
                        // The art hash is echoed back as guid alongside the data.
                        resp.SetJson("guid", artHash);
                        if (artBytes != null)
                        {
                            resp.SetData(Convert.ToBase64String(artBytes));
                        }
                        else
                        {
                            resp.SetData("null");
                        }
                        // Counts the JPEG bytes, not the longer base64 text.
                        MMRS.Instance.Stats.ArtBytesSent += artBytes?.Length ?? 0;
                        break;
                    // Each computer command calls its Power helper directly and replies "Ok.".
                    case Commands.ComputerHibernate:
                        Power.Hibernate();
                        break;
                    case Commands.ComputerSleep:
                        Power.Sleep();
                        break;
                    case Commands.ComputerBlackScreen:
                        Power.BlackScreen();
                        break;
                    case Commands.ComputerScreenSaver:
                        Power.ScreenSaver();
                        break;
                    case Commands.ComputerLock:
                        Power.Lock();
                        break;
                    case Commands.ComputerScreenOff:
                        Power.ScreenOff();
                        break;
                    case Commands.ComputerScreenOn:
                        Power.ScreenOn();
                        break;
                    case Commands.ComputerShutDown:
                        Power.Shutdown();
                        break;
                    case Commands.ComputerRestart:
                        Power.Restart();
                        break;
                    case Commands.StartMediaMonkey:
                        // A false result from launching or closing MediaMonkey becomes an error
                        // text rather than an exception.
                        if (!await _controller.MediaMonkey.Launch())
                        {
                            resp.SetError("Couldn't launch MediaMonkey.");
                        }
                        break;
                    case Commands.KillMediaMonkey:
                        if (!await _controller.MediaMonkey.Kill())
                        {
                            resp.SetError("Couldn't close MediaMonkey.");
                        }
                        break;
                    case Commands.LaunchUpdate:
                        _controller.OnLaunchUpdateRequested();
                        break;
                    case Commands.GetRootLibraryNodes:
                        resp.SetData(await _controller.Library.GetLibraryRoot(client.Permissions), includeCount: true);
                        break;
                    case Commands.RemoveMultipleFromPlaylist:
                        resp.SetMessage(await _controller.CurrentlyPlaying.RemoveMultiple(req.Arguments.Select(int.Parse)));
                        break;
                    case Commands.GetTrackDetails:
                        resp.SetData(await _controller.Library.GetTrackDetails(req.GetArgumentAsInt(0)));
                        break;
                    case Commands.GetLyrics:
                        resp.SetData(await MiniLyrics.GetLyrics(req.GetArgumentAsInt(0)));
                        break;
                    case Commands.GetLibraryContents:
                        {
                            // count and type are read as required fields, while start defaults to
                            // 0 when absent. The page of contents and the total count are fetched
                            // in two calls with the same type, id and additional filter, so
                            // "count" describes the whole set rather than the returned page.
                            int count = req.Json.GetInt("count");
                            DataType type = (DataType)req.Json.GetInt("type");
                            string id = req.Json.GetString("id");
                            JObject additional = req.Json.GetJsonOrDefault("additional");
                            int start = req.Json.Has("start") ? req.Json.GetInt("start") : 0;
                            logger.Info("Get library contents: " + type.ToString() + ", id=" + id + ", count=" + count + ", offset=" + start + ", additional=" + additional);
                            resp.SetData(await _controller.Library.GetContents(type, id, start, count, additional), includeCount: false);
                            resp.SetJson("count", await _controller.Library.GetContentCount(type, id, additional));
                            break;
                        }
                    case Commands.GetPlaylists:
                        resp.SetData(await _controller.Library.GetLinearPlaylistList(), includeCount: false);
                        break;
                    case Commands.AddToPlaylist:
                        {
                            PlaySelectedNode[] sel = req.Json.GetMany<PlaySelectedNode>("nodes").ToArray();
                            // pId adds to an existing playlist, otherwise "new" creates one with
                            // that name; with neither key nothing is added and the reply stays
                            // "Ok.".
                            if (req.Json.Has("pId"))
                            {
                                resp.SetMessage(await _controller.Library.AddToPlaylist(req.Json.GetInt("pId"), sel));
                            }
                            else if (req.Json.Has("new"))
                            {
                                resp.SetMessage(await _controller.Library.AddToNewPlaylist(req.Json.GetString("new"), sel));
                            }
                            break;
                        }
                    case Commands.AddParentStartPlayingThis:
                        {
                            LibraryNode parentNode = LibraryNode.FromJson(req.Json.Value<JObject>("parent"));
                            LibraryNode startPlayingNode = LibraryNode.FromJson(req.Json.Value<JObject>("start"));
                            // Plays the whole parent node as a PlayLibraryNode with no start
                            // index, then jumps to the chosen child's index in the now-playing
                            // list; the reply message is the one from Play.
                            string result = await _controller.Library.Play(((int)parentNode.DataType).ToString(), parentNode.ID, -1, Commands.PlayLibraryNode, req.Json.Has("shuffle"));
                            await _controller.Player5.SetCurrentlyPlayingIndex(startPlayingNode.Index);
                            resp.SetMessage(result);
                            break;
                        }
                    case Commands.PlayLibraryNode:
                    case Commands.PlayLibraryNodeNext:
                    case Commands.PlayLibraryNodeLast:
                        logger.Debug("Inside play block.");
                        // All three commands share this call, which receives the command itself; a
                        // third argument is passed as an int, otherwise -1, and "shuffle" only
                        // needs to be present.
                        resp.SetMessage(await _controller.Library.Play(req.Arguments[0], req.Arguments[1], req.ArgumentCount <= 2 ? -1 : req.GetArgumentAsInt(2), req.Command, req.Json.Has("shuffle")));
                        break;
                    case Commands.PlayLibraryNodes:
                    case Commands.PlayLibraryNodesNext:
                    case Commands.PlayLibraryNodesLast:
                        {
                            logger.Debug("Inside play multiple block.");
                            LibraryNode parentNode = LibraryNode.FromJson(req.Json.Value<JObject>("parent"));
                            PlaySelectedNode[] selection = req.Json.GetMany<PlaySelectedNode>("selection").ToArray();
                            resp.SetMessage(await _controller.Library.PlayMultiple(req.Command, selection, parentNode, req.Json.Has("shuffle")));
                            break;
                        }
                    case Commands.AnswerServerCommand:
                        {
                            // The answer is passed on by its scid to the shared instance.
                            string scid = req.Json.Value<string>("scid");
                            MMRS.Instance.ServerCommandAnswered(scid, req);
                            break;
                        }
                    case Commands.SetSleepTimer:
                        if (req.Json.GetBool("cancel"))
                        {
                            MMRS.Instance.Controller.SleepTimer.Cancel();
                        }
                        else
                        {
                            // Hour and minute are added to today's date; a time already past moves
                            // to tomorrow, so at 23:00 a request for 22:30 fires at 22:30 the next
                            // day.
                            DateTime setDate = DateTime.Today.AddHours(req.Json.GetInt("hour")).AddMinutes(req.Json.GetInt("minute"));
                            if (setDate < DateTime.Now)
                            {
                                setDate = setDate.AddDays(1);
                            }
                            MMRS.Instance.Controller.SleepTimer.SetTimer(setDate, (Commands)req.Json.GetInt("command"));
                        }
                        break;
                    case Commands.GetPermissions:
                        resp.SetData(client.Permissions.GetJson());
                        break;
                    default:
                        // Unknown commands reply with InvalidCommand status and the default "Ok."
                        // data.
                        resp.Status = NetworkStatus.InvalidCommand;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception message is what the client sees; only a fixed text is logged here.
                resp.SetError(ex.Message);
                logger.Error("Error during request responding.");
            }
            try
            {
                // A handler that already replied through req marks it finished, and this skips a
                // second reply. With RequestNewStatus the status is built after the command ran,
                // so it shows the command's effect.
                if (!req.Finished)
                {
                    if (req.RequestNewStatus)
                    {
                        resp.SetStatus(await CreateStatus(client));
                    }
                    Reply(resp);
                }
            }
            catch (Exception e)
            {
                // Catches failures while building the status or replying, so they are logged
                // instead of escaping Translate.
                logger.Error(e, "Critical exception in translator!");
            }
        }

        /// <summary>
        /// Scales to fit inside width × height while keeping the aspect ratio: the factor is the
        /// larger of the two ratios, so a 400×200 image in a 100×100 box gets factor 4 and becomes
        /// 100×50. A factor below 1 enlarges the image. The result is a new bitmap that the caller
        /// must dispose.
        /// </summary>
        public static Bitmap ResizeWithin(Bitmap bitmap, int width, int height)
        {
            int newWidth = bitmap.Width;
            int newHeight = bitmap.Height;

            // factor for width & height 
            var factor = Math.Max((float)newWidth / width, (float)newHeight / height);

            // New width & height based on factor 
            newWidth = (int)(newWidth / factor);
            newHeight = (int)(newHeight / factor);

            // Resize Parent Bitmap 
            Bitmap newBitmap = new Bitmap(newWidth, newHeight);
            Graphics graphics = Graphics.FromImage(newBitmap);
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.DrawImage(bitmap, new Rectangle(0, 0, newWidth, newHeight));
            graphics.Dispose();
            return newBitmap;
        }

        /// <summary>
        /// Refreshes player and now-playing state first so the values are current, then builds a
        /// compact object with short keys. Flags are added as 1 only when true and left out
        /// otherwise, so a missing key means off; cid appears only while playing.
        /// </summary>
        private async Task<JObject> CreateStatus(RemoteClient client)
        {
            Controller controller = _controller;

            await controller.Player5.RefreshAsync();
            await controller.CurrentlyPlaying.RefreshAsync();

            JObject status = JObject.FromObject(new
            {
                v = controller.Volume.MediaMonkeyVolume,
                sv = controller.Volume.SystemVolume,
                i = controller.CurrentlyPlaying.CurrentlyPlayingIndex,
                pMs = controller.Player5.TrackPositionMs,
                l = controller.CurrentlyPlaying.ListCount,
                lhash = controller.CurrentlyPlaying.NowPlayingListHash,
                b = controller.Player5.Panning * 100 + 100,
                cu = client.Permissions.PermittedCount()
            });

            if (MMRS.Instance.UpdateAvailable)
            {
                status["u"] = 1;
            }
            if (controller.Player5.IsAutoDj)
            {
                status["dj"] = 1;
            }
            if (controller.Player5.IsPlaying)
            {
                status["cid"] = controller.CurrentlyPlaying.CurrentlyPlayingId;
            }
            if (controller.Player5.IsRepeatingPlaylist)
            {
                status["cp"] = 1;
            }
            if (controller.Player5.IsShuffling)
            {
                status["s"] = 1;
            }
            if (controller.Player5.StopAfterCurrent)
            {
                status["sac"] = 1;
            }
            if (controller.Player5.IsPlaying && !controller.Player5.IsPaused)
            {
                status["p"] = 1;
            }
            if (controller.SleepTimer.IsActive)
            {
                // The sleep timer is reported as its action time in 24-hour "HH:mm" form plus the
                // command it will run.
                status["st"] = JObject.FromObject(new
                {
                    t = controller.SleepTimer.ActionTime.ToString("HH:mm"),
                    c = controller.SleepTimer.Command
                });
            }
            return status;
        }

        /// <summary>
        /// Returns text such as "3 / 10 permissions", or a fixed text for a null client.
        /// </summary>
        private string GetShortSecurityDescription(NetworkRequest req, RemoteClient client)
        {
            if (client == null)
            {
                return "Unknown permissions";
            }
            return client.Permissions.PermittedCount() + " / " + client.Permissions.Count() + " permissions";
        }

        private void Reply(JsonNetworkResponse resp)
        {
            if (CommandOverride != null)
            {
                CommandOverride(resp);
            }
            else
            {
                resp.Reply();
            }
        }

        /// <summary>
        /// Encodes as JPEG at quality 80 when CompressArt is set and 100 otherwise; null in gives
        /// null out. ToArray still returns the data after a MemoryStream is closed.
        /// </summary>
        public static byte[] ImageToByte2(Bitmap img)
        {
            if (img == null)
            {
                return null;
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                ImageCodecInfo encoder = GetEncoder(ImageFormat.Jpeg);
                EncoderParameters encoderParameters = new EncoderParameters(1);
                encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, MMRS.Instance.Settings.CompressArt ? 80L : 100L);
                img.Save(memoryStream, encoder, encoderParameters);
                memoryStream.Close();
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Looks up the installed codec whose FormatID equals the format's Guid; FirstOrDefault
        /// gives null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            return ImageCodecInfo.GetImageDecoders().FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        /// <summary>
        /// Returns the character's position from _charValues, so 'B' gives 11, or -1 for any
        /// character not in the table, lowercase letters included.
        /// </summary>
        private decimal CharValueOf(char c)
        {
            if (!_charValues.ContainsKey(c))
            {
                return -1m;
            }
            return _charValues[c];
        }
    }
}

/*
 * Connects to MediaMonkey 5 through the Chrome DevTools protocol. It finds the main window's
 * websocket debugger URL from the HTTP /json endpoint, opens a ChromeSession and injects the
 * helper script. It then creates the Database, Player and CurrentlyPlaying objects, which all send
 * JavaScript through this instance. SendCommandAsync evaluates one expression at a time under a
 * semaphore and turns JavaScript exceptions into .NET exceptions. Get converts the returned value
 * to the requested type. Console debug messages from the page are parsed and raised through
 * ListenerCallback, which is how CurrentlyPlaying learns of player and songlist changes.
 * OpenSessionAsync must succeed first, because SendCommandAsync throws when no session exists.
 */
using BaristaLabs.ChromeDevTools.Runtime;
using BaristaLabs.ChromeDevTools.Runtime.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MediaMonkey_Remote_Library.MediaMonkey5
{
    public class MediaMonkeyChromeConnection
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        private Uri _debugUrl = null;
        /// <summary>
        /// 60 * 1000 ms is 60 seconds. Callers pass this value for slow helper calls.
        /// </summary>
        public static int LongTimeout { get; set; } = 60 * 1000;
        private ChromeSession _session = null;

        /// <summary>
        /// This only checks that a session object exists and does not check whether it is disposed.
        /// CheckConnection tests disposal and liveness as well.
        /// </summary>
        public bool IsConnected { get => _session != null; }

        public MM5Player Player { get; set; }
        public MM5CurrentlyPlaying CurrentlyPlaying { get; set; }
        public MM5Database Database { get; set; }

        public event Action<ListenerCallbackData> ListenerCallback;

        /// <summary>
        /// Initial and maximum count of 1 lets only one command be evaluated at a time.
        /// </summary>
        private readonly SemaphoreSlim _mmSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// MinValue makes the first CheckConnection always query the application.
        /// </summary>
        private DateTime _lastConnectionSuccess = DateTime.MinValue;
        public MediaMonkeyChromeConnection(string connectionAddress = "127.0.0.1", int connectionPort = 9222)
        {
            _debugUrl = new Uri($"http://{connectionAddress}:{connectionPort}");
        }

        public async Task OpenSessionAsync()
        {
            try
            {
                // An existing live session makes this call return at once. When the controller
                // reports MediaMonkey as not running and connectable, it also returns, without
                // creating a session.
                if (_session != null && !_session.IsDisposed) return;
                if (!MMRS.Instance.Controller.MediaMonkey.IsRunningAndConnectable) return;

                // Get debugger url from http endpoint.
                using (HttpClient webClient = new HttpClient() { BaseAddress = _debugUrl })
                {
                    var res = await webClient.GetStringAsync("/json").ConfigureAwait(false);
                    var mainWindow = JsonConvert.DeserializeObject<JObject[]>(res).FirstOrDefault(s => s.Value<string>("url") == "file:///mainwindow.html");
                    var wsAddress = mainWindow?.Value<string>("webSocketDebuggerUrl")?.Replace("ws://localhost", "ws://127.0.0.1");
                    if (string.IsNullOrWhiteSpace(wsAddress)) return; // can't connect at this time
                    _session = new ChromeSession(wsAddress) { CommandTimeout = 15 * 1000 };
                }

                // Check MM version
                logger.Debug("MM version check: " + await Get<string>("app.versionString"));

                // Enable logging
                await _session.Runtime.Enable(new EnableCommand()).ConfigureAwait(false);
                // This subscription feeds OnApiCalled, which is the only source of
                // ListenerCallback events.
                _session.Runtime.SubscribeToConsoleAPICalledEvent(OnApiCalled);

                // Inject MmRemote helper script
                await Get<string>("app.mmrInjectStatus = -1;");
                string mmrHelper = MMRemote5_Library.Properties.Resources.MMRemoteHelper_min;
                logger.Debug("Injecting mmrHelper: " + await Get<string>(mmrHelper));
                string injectionStatus = "";
                while (injectionStatus != "3")
                {
                    injectionStatus = await Get<string>("app.mmrInjectStatus");
                    logger.Debug("MmrHelper injection status: " + injectionStatus);
                    if (injectionStatus != "3") await Task.Delay(500);
                }
                logger.Debug("MmrHelper version check: " + await Get<string>("mmrHelper.version"));

                // The objects are created only after the helper is ready. CurrentlyPlaying
                // subscribes to ListenerCallback in its constructor, which happens before
                // SetListeners, so no early event is missed.
                Database = new MM5Database(this);
                Player = new MM5Player(this);
                await Player.RefreshAsync().ConfigureAwait(false);
                CurrentlyPlaying = new MM5CurrentlyPlaying(this);
                await CurrentlyPlaying.SetListeners().ConfigureAwait(false);
                await CurrentlyPlaying.RefreshAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure logs the error and clears _session, so IsConnected reports false and
                // a later OpenSessionAsync tries again from the start.
                logger.Error(ex, "Failed to open session: " + ex.Message);
                _session = null;
            }
        }

        private void OnApiCalled(ConsoleAPICalledEvent e)
        {
            if (e.Type == "log")
            {
                // A single argument is logged as its value, and several arguments are logged as a
                // sequence of values.
                logger.Debug("JS: " + (e.Args.Length == 1 ? e.Args[0].Value : (object)e.Args.Select(p => p.Value)));
            }
            else if(e.Type == "debug")
            {
                // A debug message without arguments is ignored. The first argument's text must be
                // JSON for a ListenerCallbackData. Parse failures are swallowed and raise no
                // event.
                var arg = e.Args.FirstOrDefault();
                if (arg == null) return;
                try
                {
                    var objJson = JsonConvert.DeserializeObject<ListenerCallbackData>(arg.Value.ToString());
                    ListenerCallback?.Invoke(objJson);
                }
                catch(Exception) { }
            }
        }

        public async Task<EvaluateCommandResponse> SendCommandAsync(string command, int? millisecondsTimeout = null)
        {
            // A null, empty or whitespace command throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentNullException(nameof(command));
            if (_session == null) throw new NullReferenceException("No active MediaMonkey session found.");
            if (_session.IsDisposed) await OpenSessionAsync();
            // ReturnByValue makes the reply carry plain data rather than a remote object
            // reference. AwaitPromise makes async helper calls resolve before the reply is
            // returned.
            EvaluateCommand cmd = new EvaluateCommand
            {
                ObjectGroup = "console",
                IncludeCommandLineAPI = true,
                ReturnByValue = true,
                AwaitPromise = true,
                Silent = false,
                Expression = command
            };
            var start = DateTime.Now;
            await _mmSemaphoreSlim.WaitAsync();
            // waited measures how long this command queued behind others on the semaphore.
            var waited = DateTime.Now.Subtract(start);
            start = DateTime.Now;
            ICommandResponse<EvaluateCommand> x = null;
            try
            {
                // A command that starts with window.mmrHelper=null is logged as [MMR_INJECT]
                // instead of its full text.
                logger.Log(LogLevel.Debug, "Incoming command: " + (command.StartsWith("window.mmrHelper=null") ? "[MMR_INJECT]" : command));
                x = await _session.SendCommand(cmd, default(CancellationToken), millisecondsTimeout, true).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally keeps one failed send from blocking every later command.
                _mmSemaphoreSlim.Release();
            }
            logger.Log(LogLevel.Debug, $"Sent command of length {command.Length}, received reply in {DateTime.Now.Subtract(start).TotalMilliseconds} ms" + (waited.TotalMilliseconds >= 0.0005 ? $", plus a wait of {waited.TotalMilliseconds:n3} ms." : "."));

            var res = (x as EvaluateCommandResponse);
            // A JavaScript exception becomes an Exception. Its message is the thrown value's text,
            // or the exception description when that value is null.
            if (res?.ExceptionDetails != null)
            {
                throw new Exception(res.ExceptionDetails.Exception.Value?.ToString() ?? res.ExceptionDetails.Exception.Description);
            }
            return res;
        }

        /// <summary>
        /// Conversion order: a null value gives default(T), and a value whose runtime type is
        /// exactly T is cast. For a string T, the value's ToString is used, and anything else goes
        /// through JToken. Example: a long 5 requested as int is converted through JToken to 5.
        /// Errors are logged, including the raw value for JSON errors, and rethrown.
        /// </summary>
        public async Task<T> Get<T>(string command, int? millisecondsTimeout = null)
        {
            EvaluateCommandResponse res = null;
            try
            {
                res = await SendCommandAsync(command, millisecondsTimeout).ConfigureAwait(false);
                if (res.Result.Value == null) return default(T);
                else if (res.Result.Value.GetType() == typeof(T)) return (T)res.Result.Value;
                else if (typeof(T) == typeof(string)) return (T)((object)res.Result.Value.ToString());
                else return JToken.FromObject(res.Result.Value).ToObject<T>();
            }
            catch (JsonException jex)
            {
                logger.Error(jex, "Failed to parse response '" + res?.Result?.Value?.ToString() + "' to type " + typeof(T).FullName + ": " + jex.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
                throw;
            }
        }
        public Task<JArray> GetJArray(string command)
        {
            return Get<JArray>(command);
        }

        public async Task<string> GetVersion()
        {
            return await Get<string>("app.versionString").ConfigureAwait(false);
        }

        public async Task<string> CloseMediaMonkey()
        {
            return await Get<string>("app.closeApp()").ConfigureAwait(false);
        }

        public async Task<bool> CheckConnection()
        {
            // Returns false without a round trip when any of the three helper objects is missing
            // or the session is null or disposed. In both of those session cases
            // `_session?.IsDisposed != false` is true.
            if (this.Database == null || this.Player == null || this.CurrentlyPlaying == null || _session?.IsDisposed != false) return false;
            try
            {
                if (DateTime.Now.Subtract(_lastConnectionSuccess).TotalSeconds < 10) return true;   // return true if last check has succeeded in the last 10 seconds
                var alive = !string.IsNullOrWhiteSpace(await GetVersion());    // App might be disconnected if this returns string.empty
                if (alive) _lastConnectionSuccess = DateTime.Now;
                return alive;
            }
            catch (HttpRequestException)
            {
                // HttpRequestException is logged at debug level and all other exceptions at error
                // level. Both return false and leave _lastConnectionSuccess unchanged.
                logger.Debug("Failed to check MM connection. Probably disconnected.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to check MM connection. Probably disconnected.");
                return false;
            }
        }
    }
}

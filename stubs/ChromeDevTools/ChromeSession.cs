// Stands in for the NuGet package BaristaLabs.ChromeDevTools.Runtime (not served here): the members that
// MediaMonkeyChromeConnection uses, speaking the Chrome DevTools protocol (JSON-RPC over a WebSocket).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RuntimeDomain = BaristaLabs.ChromeDevTools.Runtime.Runtime;

namespace BaristaLabs.ChromeDevTools.Runtime
{
    public interface ICommand
    {
        string CommandName { get; }
        Type ResponseType { get; }
    }

    public interface ICommandResponse<TCommand> { }

    public class ChromeSession
    {
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };
        static readonly JsonSerializer Json = JsonSerializer.Create(JsonSettings);

        private readonly Uri _address;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<JObject>>();
        private readonly ConcurrentDictionary<string, Action<JObject>> _handlers = new ConcurrentDictionary<string, Action<JObject>>();
        private Task _connect;
        private long _lastId;
        private volatile bool _closed;

        public ChromeSession(string endpointAddress)
        {
            _address = new Uri(endpointAddress);
            Runtime = new RuntimeDomain.RuntimeAdapter(this);
        }

        /// <summary>Milliseconds a command waits for its reply, unless the call names its own time-out.</summary>
        public int CommandTimeout { get; set; } = 5000;

        /// <summary>True once the socket has closed or failed.</summary>
        public bool IsDisposed => _closed;

        public RuntimeDomain.RuntimeAdapter Runtime { get; }

        public async Task<ICommandResponse<TCommand>> SendCommand<TCommand>(TCommand command, CancellationToken cancellationToken = default, int? millisecondsTimeout = null, bool throwExceptionIfResponseNotReceived = true)
            where TCommand : ICommand
        {
            var result = await SendAsync(command.CommandName, JObject.FromObject(command, Json), cancellationToken, millisecondsTimeout ?? CommandTimeout, throwExceptionIfResponseNotReceived).ConfigureAwait(false);
            return (ICommandResponse<TCommand>)result?.ToObject(command.ResponseType, Json);
        }

        internal void Subscribe(string method, Action<JObject> handler)
        {
            _handlers.AddOrUpdate(method, handler, (m, h) => h + handler);
        }

        private async Task<JObject> SendAsync(string method, JObject parameters, CancellationToken cancellationToken, int timeout, bool throwOnError)
        {
            if (_closed) throw new ObjectDisposedException(nameof(ChromeSession));
            lock (_pending)
            {
                if (_connect == null)
                {
                    _connect = _socket.ConnectAsync(_address, CancellationToken.None);
                    _ = ReceiveLoop();
                }
            }
            await _connect.ConfigureAwait(false);

            var id = Interlocked.Increment(ref _lastId);
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                var message = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString(Formatting.None));
                await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { await _socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false); }
                finally { _sendLock.Release(); }

                using (var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    var first = await Task.WhenAny(reply.Task, Task.Delay(timeout, delay.Token)).ConfigureAwait(false);
                    delay.Cancel();
                    if (first != reply.Task)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (throwOnError) throw new TimeoutException($"No reply to {method} within {timeout} ms.");
                        return null;
                    }
                }
                var answer = await reply.Task.ConfigureAwait(false);
                if (answer["error"] is JObject error)
                {
                    if (throwOnError) throw new Exception($"{method} failed: {error.Value<string>("message")} ({error.Value<long?>("code")})");
                    return null;
                }
                return answer["result"] as JObject ?? new JObject();
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private async Task ReceiveLoop()
        {
            try
            {
                await _connect.ConfigureAwait(false);
                var buffer = new byte[16384];
                var message = new MemoryStream();
                while (true)
                {
                    var frame = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (frame.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        break;
                    }
                    message.Write(buffer, 0, frame.Count);
                    if (!frame.EndOfMessage) continue;
                    var json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), JsonSettings);
                    message.SetLength(0);
                    if (json["id"] != null)
                    {
                        if (_pending.TryGetValue(json.Value<long>("id"), out var reply)) reply.TrySetResult(json);
                    }
                    else if (_handlers.TryGetValue(json.Value<string>("method") ?? "", out var handler))
                    {
                        try { handler(json["params"] as JObject ?? new JObject()); }
                        catch (Exception) { } // a failing subscriber must not end the session
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                _closed = true;
                foreach (var reply in _pending.Values) reply.TrySetException(new WebSocketException("The DevTools connection has closed."));
            }
        }
    }
}

namespace BaristaLabs.ChromeDevTools.Runtime.Runtime
{
    public class RuntimeAdapter
    {
        private readonly ChromeSession _session;

        public RuntimeAdapter(ChromeSession session)
        {
            _session = session;
        }

        public async Task<EnableCommandResponse> Enable(EnableCommand command = null, CancellationToken cancellationToken = default, int? millisecondsTimeout = null, bool throwExceptionIfResponseNotReceived = true)
        {
            return (EnableCommandResponse)await _session.SendCommand(command ?? new EnableCommand(), cancellationToken, millisecondsTimeout, throwExceptionIfResponseNotReceived).ConfigureAwait(false);
        }

        public void SubscribeToConsoleAPICalledEvent(Action<ConsoleAPICalledEvent> eventCallback)
        {
            _session.Subscribe("Runtime.consoleAPICalled", p => eventCallback(p.ToObject<ConsoleAPICalledEvent>()));
        }
    }

    public class EnableCommand : ICommand
    {
        string ICommand.CommandName => "Runtime.enable";
        Type ICommand.ResponseType => typeof(EnableCommandResponse);
    }

    public class EnableCommandResponse : ICommandResponse<EnableCommand> { }

    public class EvaluateCommand : ICommand
    {
        string ICommand.CommandName => "Runtime.evaluate";
        Type ICommand.ResponseType => typeof(EvaluateCommandResponse);
        public string Expression { get; set; }
        public string ObjectGroup { get; set; }
        public bool? IncludeCommandLineAPI { get; set; }
        public bool? Silent { get; set; }
        public bool? ReturnByValue { get; set; }
        public bool? AwaitPromise { get; set; }
    }

    public class EvaluateCommandResponse : ICommandResponse<EvaluateCommand>
    {
        public RemoteObject Result { get; set; }
        public ExceptionDetails ExceptionDetails { get; set; }
    }

    public class RemoteObject
    {
        public object Value { get; set; }
        public string Description { get; set; }
    }

    public class ExceptionDetails
    {
        public RemoteObject Exception { get; set; }
    }

    public class ConsoleAPICalledEvent
    {
        public string Type { get; set; }
        public RemoteObject[] Args { get; set; }
    }
}

// Stands in for MediaMonkey 5 (the host program): serves its Chrome DevTools port on 127.0.0.1:9222 and runs every script
// in one JavaScript engine (Jint) that holds the player's scripting API (mm.js) over a SQLite library made from a seed SQL file.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Microsoft.Data.Sqlite;

var seed = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-library.sql"));
var host = new Host(seed);
var engine = new Engine(o => o.CatchClrExceptions());
engine.SetValue("host", host);
engine.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mm.js")));
var clients = new List<Client>();
var pageId = Guid.NewGuid().ToString("N").ToUpperInvariant();

// Runs a script under the engine lock, then sends the console events it queued to every client that enabled Runtime.
JsonObject RunLocked(Func<JsonObject> f)
{
    JsonObject r;
    List<string> events;
    lock (engine) { r = f(); events = host.TakeEvents(); }
    Client[] to;
    lock (clients) to = clients.Where(c => c.Enabled).ToArray();
    foreach (var c in to) foreach (var e in events) c.Send(e).Wait();
    return r;
}

JsonObject Evaluate(JsonElement p)
{
    // Of the evaluate parameters only awaitPromise and returnByValue are read; others such as
    // silent or objectGroup are ignored, while Chrome applies them.
    bool Flag(string n) => p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    try
    {
        var v = engine.Evaluate(p.GetProperty("expression").GetString());
        if (Flag("awaitPromise")) v = v.UnwrapIfPromise();
        // Chrome marks null with subtype "null" and gives non-primitive results an objectId when
        // they are not returned by value; this result has neither.
        var res = new JsonObject { ["type"] = v.IsNull() ? "object" : v is Jint.Native.Function.Function ? "function" : v.Type.ToString().ToLowerInvariant() };
        if (v.IsUndefined() || !Flag("returnByValue")) return new JsonObject { ["result"] = res };
        try
        {
            var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(v);
            if (!json.IsUndefined()) res["value"] = JsonNode.Parse(json.AsString());
        }
        catch (Exception) { }
        return new JsonObject { ["result"] = res };
    }
    catch (JavaScriptException e) { return Failure(ErrorText(e.Error)); }
    catch (PromiseRejectedException e) { return Failure(ErrorText(e.RejectedValue)); }
    catch (Exception e) { return Failure(e.Message); }
}

string ErrorText(JsValue v)
{
    try { return TypeConverter.ToString(v); } catch (Exception) { return v.ToString(); }
}

// Chrome reports a growing exceptionId and the line and column of the throw; here they are always
// 1, 0 and 0.
JsonObject Failure(string text) => new JsonObject
{
    ["result"] = new JsonObject { ["type"] = "object" },
    ["exceptionDetails"] = new JsonObject
    {
        ["exceptionId"] = 1, ["text"] = text, ["lineNumber"] = 0, ["columnNumber"] = 0,
        ["exception"] = new JsonObject { ["type"] = "object", ["value"] = text, ["description"] = text }
    }
};

async Task Serve(WebSocket ws, CancellationToken stop)
{
    var client = new Client(ws);
    lock (clients) clients.Add(client);
    var buf = new byte[1 << 16];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var ms = new MemoryStream();
            WebSocketReceiveResult rr;
            do
            {
                rr = await ws.ReceiveAsync(buf, stop);
                ms.Write(buf, 0, rr.Count);
            } while (!rr.EndOfMessage && rr.MessageType != WebSocketMessageType.Close);
            if (rr.MessageType == WebSocketMessageType.Close) break;
            using var msg = JsonDocument.Parse(ms.ToArray());
            var id = msg.RootElement.GetProperty("id").GetInt32();
            var method = msg.RootElement.GetProperty("method").GetString();
            var reply = new JsonObject { ["id"] = id };
            // Chrome answers Runtime.enable by also sending Runtime.executionContextCreated for
            // each existing context; here no event is sent and the client is only marked to get
            // console events.
            if (method == "Runtime.enable") { client.Enabled = true; reply["result"] = new JsonObject(); }
            else if (method == "Runtime.evaluate") reply["result"] = RunLocked(() => Evaluate(msg.RootElement.GetProperty("params")));
            else reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"'{method}' wasn't found" };
            await client.Send(reply.ToJsonString());
            if (!host.Closing) continue;
            // The reply must reach the server before the process ends: close the socket and wait for the server's close.
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token); }
            catch (Exception) { }
            Environment.Exit(0);
        }
    }
    catch (Exception) { }
    finally { lock (clients) clients.Remove(client); }
}

// The clock: while a track plays, the player moves on to the next one when it ends.
using var ticker = new Timer(_ =>
{
    try { RunLocked(() => { engine.Evaluate("app.player._tick()"); return null; }); }
    catch (Exception e) { Console.Error.WriteLine("tick: " + e.Message); }
}, null, 250, 250);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:9222");
var web = builder.Build();
web.UseWebSockets();
web.MapGet("/json", () => Results.Json(new[] { new {
    description = "", id = pageId, title = "MediaMonkey", type = "page", url = "file:///mainwindow.html",
    webSocketDebuggerUrl = $"ws://127.0.0.1:9222/devtools/page/{pageId}" } }));
web.Map("/devtools/page/{id}", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await Serve(await ctx.WebSockets.AcceptWebSocketAsync(), web.Lifetime.ApplicationStopping);
});
Console.WriteLine("MediaMonkey stand-in: library " + seed + ", DevTools on http://127.0.0.1:9222");
web.Run();

class Client(WebSocket ws)
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    public bool Enabled;

    public async Task Send(string text)
    {
        await _lock.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { _lock.Release(); }
    }
}

// The bridge mm.js calls: SQL on the library (values as parameters @p0, @p1, ... from a JSON array), files, console, exit.
public class Host
{
    private readonly SqliteConnection _db = new("Data Source=:memory:");
    private readonly List<string> _events = new();
    private readonly string _dir;
    public bool Closing;

    public Host(string seed)
    {
        _dir = Path.GetDirectoryName(seed);
        _db.Open();
        // MediaMonkey's SQLite reads double-quoted literals as strings; this build has that off.
        SQLitePCL.raw.sqlite3_db_config(_db.Handle, 1013 /* SQLITE_DBCONFIG_DQS_DML */, 1, out _);
        using var cmd = _db.CreateCommand();
        cmd.CommandText = File.ReadAllText(seed);
        cmd.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, string argsJson)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        var i = 0;
        foreach (var a in JsonDocument.Parse(string.IsNullOrEmpty(argsJson) ? "[]" : argsJson).RootElement.EnumerateArray())
            cmd.Parameters.AddWithValue("@p" + i++, a.ValueKind switch
            {
                JsonValueKind.Number => a.TryGetInt64(out var l) ? l : a.GetDouble(),
                JsonValueKind.String => a.GetString(),
                JsonValueKind.True => 1,
                JsonValueKind.False => 0,
                _ => DBNull.Value
            });
        return cmd;
    }

    /// <summary>JSON {names:[...], rows:[[...], ...]} of what the SQL selects.</summary>
    public string query(string sql, string argsJson)
    {
        using var cmd = Command(sql, argsJson);
        using var r = cmd.ExecuteReader();
        var names = new JsonArray();
        for (var i = 0; i < r.FieldCount; i++) names.Add(r.GetName(i));
        var rows = new JsonArray();
        while (r.Read())
        {
            var row = new JsonArray();
            for (var i = 0; i < r.FieldCount; i++) row.Add(r.GetValue(i) switch { long l => JsonValue.Create(l), double d => JsonValue.Create(d), string s => JsonValue.Create(s), _ => null });
            rows.Add(row);
        }
        return new JsonObject { ["names"] = names, ["rows"] = rows }.ToJsonString();
    }

    public int exec(string sql, string argsJson)
    {
        using var cmd = Command(sql, argsJson);
        return cmd.ExecuteNonQuery();
    }

    public string file(string path) => Path.GetFullPath(Path.Combine(_dir, path));

    public void console(string type, string argsJson)
    {
        _events.Add(new JsonObject
        {
            ["method"] = "Runtime.consoleAPICalled",
            ["params"] = new JsonObject
            {
                ["type"] = type, ["args"] = JsonNode.Parse(argsJson), ["executionContextId"] = 1,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }
        }.ToJsonString());
    }

    public List<string> TakeEvents()
    {
        var e = _events.ToList();
        _events.Clear();
        return e;
    }

    public void exit() => Closing = true;
}

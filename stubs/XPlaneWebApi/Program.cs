// Stand-in for X-Plane 12's Web API, for machines where X-Plane cannot run. It is not X-Plane: it
// plays a keyframe flight file (see ../Keyframes.cs) and serves, on localhost only, the part of the
// API the tracker uses: GET /api/capabilities, GET /api/{version}/datarefs?filter[name]=NAME, and the
// WebSocket /api/{version} (dataref_subscribe_values, then dataref_update_values pushes).
//   dotnet run --project stubs/XPlaneWebApi -- [--port 8086] [--speed N] FLIGHT.jsonl
// Each WebSocket connection plays the file from t = 0 at N simulator seconds per wall second, one
// update a simulator second; after the last keyframe the last state holds.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PelroLin.Stubs;

int port = 8086;
double speed = 1;
string? file = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--speed": speed = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: file = args[i]; break;
    }
}
if (file is null || !File.Exists(file) || speed <= 0)
{
    Console.Error.WriteLine((file is null || File.Exists(file) ? "" : $"No file {Path.GetFullPath(file)}\n") + "Usage: XPlaneWebApi [--port 8086] [--speed N] FLIGHT.jsonl");
    return 2;
}

const string RunningTime = "sim/time/total_running_time_sec";
var flight = Keyframes.Load(file);
// Every name the file holds, plus the running time that follows t, gets an id (its rank + 1) and a
// value type from its JSON values: strings are "data", whole numbers "int", others "double".
static string TypeOf(JsonElement v) => v.ValueKind switch
{
    JsonValueKind.String => "data",
    JsonValueKind.Array => v.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _)) ? "int_array" : "float_array",
    _ => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out _) ? "int" : "double",
};
// One fractional value makes the whole dataref fractional.
var types = flight.Names.ToDictionary(n => n, n => flight.Values(n).Select(TypeOf).Aggregate((was, type) => was.StartsWith("int") ? type : was));
var names = flight.Names.ToList();
if (!types.ContainsKey(RunningTime)) { names.Add(RunningTime); types[RunningTime] = "double"; }
var ids = names.Select((n, i) => (n, Id: (long)i + 1)).ToDictionary(x => x.n, x => x.Id);

// The dataref's value at simulator time t, in the Web API's form: strings base64, arrays reduced
// to the subscribed indices that exist.
object? Value(string name, double t, int[]? index)
{
    if (name == RunningTime && !flight.Has(name)) return t;
    if (flight.At(name, t) is not { } v) return null;
    return v.ValueKind switch
    {
        JsonValueKind.String => Convert.ToBase64String(Encoding.UTF8.GetBytes(v.GetString()!)),
        JsonValueKind.Array when index is not null => index.Where(i => i >= 0 && i < v.GetArrayLength()).Select(i => v[i]).ToArray(),
        _ => v,
    };
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port));
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/api/capabilities", () => Results.Json(new Dictionary<string, object>
{
    ["api"] = new { versions = new[] { "v1", "v2" } },
    ["x-plane"] = new { version = "12.1.4 (stand-in)" },
}));

// X-Plane answers an unknown name with an empty list.
app.MapGet("/api/{version}/datarefs", (HttpRequest req) =>
{
    var name = req.Query["filter[name]"].ToString();
    var data = ids.TryGetValue(name, out var id) ? new[] { new { id, name, value_type = types[name] } } : [];
    return Results.Json(new { data });
});

app.Map("/api/{version}", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var start = DateTime.UtcNow;
    var subscribed = new Dictionary<long, int[]?>();
    var sendLock = new SemaphoreSlim(1);
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    var ct = stop.Token;

    async Task SendAsync(object message)
    {
        await sendLock.WaitAsync(ct);
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct); }
        finally { sendLock.Release(); }
    }

    async Task ReceiveAsync()
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            ms.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            using var doc = JsonDocument.Parse(ms.ToArray());
            var root = doc.RootElement;
            var reqId = root.TryGetProperty("req_id", out var rid) ? rid.GetInt64() : 0;
            if (root.GetProperty("type").GetString() != "dataref_subscribe_values")
            {
                await SendAsync(new { req_id = reqId, type = "result", success = false, error_code = "invalid_request", error_message = "Unsupported request type." });
                continue;
            }
            var wanted = root.GetProperty("params").GetProperty("datarefs").EnumerateArray()
                .Select(d => (Id: d.GetProperty("id").GetInt64(),
                    Index: d.TryGetProperty("index", out var ix) ? ix.EnumerateArray().Select(e => e.GetInt32()).ToArray() : null))
                .ToList();
            var unknown = wanted.Where(w => !ids.ContainsValue(w.Id)).Select(w => w.Id).ToList();
            if (unknown.Count > 0)
            {
                await SendAsync(new { req_id = reqId, type = "result", success = false, error_code = "invalid_dataref_id", error_message = "Unknown dataref id(s): " + string.Join(", ", unknown) });
                continue;
            }
            lock (subscribed) foreach (var w in wanted) subscribed[w.Id] = w.Index;
            await SendAsync(new { req_id = reqId, type = "result", success = true });
        }
    }

    async Task PlayAsync()
    {
        for (long k = 0; ws.State == WebSocketState.Open; k++)
        {
            var due = start.AddSeconds(k / speed) - DateTime.UtcNow;
            if (due > TimeSpan.Zero) await Task.Delay(due, ct);
            Dictionary<string, object?> data;
            lock (subscribed)
                data = subscribed.ToDictionary(s => s.Key.ToString(), s => Value(names[(int)s.Key - 1], k, s.Value));
            if (data.Count > 0) await SendAsync(new { type = "dataref_update_values", data });
        }
    }

    // The connection ends when the client closes or goes away, or the stand-in stops; both loops stop then.
    var loops = new[] { ReceiveAsync(), PlayAsync() };
    await Task.WhenAny(loops);
    stop.Cancel();
    try { await Task.WhenAll(loops); }
    catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
});

await app.StartAsync();
Console.WriteLine($"X-Plane Web API stand-in playing {file} ({flight.EndTime:0} s at x{speed}) on http://localhost:{port}");
await app.WaitForShutdownAsync();
return 0;

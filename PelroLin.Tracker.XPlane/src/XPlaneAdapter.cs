/*
 * Connects to X-Plane's built-in web API and turns its dataref pushes into SimSample values. Over
 * HTTP it first picks the highest numbered API version, then resolves each name in
 * XPlaneDatarefs.All to a numeric id. It then opens a WebSocket and subscribes to all resolved ids
 * in one request. Each update message is reassembled from its fragments, and its values are stored
 * by spec key in a dictionary kept across messages. A sample is yielded once every required key
 * has been seen, and each sample uses the latest stored value for every key.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PelroLin.Tracker.Core;

namespace PelroLin.Tracker.XPlane;

public sealed class XPlaneOptions
{
    /// <summary>
    /// The WebSocket address reuses this host and port, and swaps the scheme to ws or wss.
    /// </summary>
    public Uri BaseUrl { get; init; } = new("http://localhost:8086");
    /// Source horodatée.
    /// SimRunningTime : chrono sim propagé à partir du premier échantillon.
    public ClockSource Clock { get; init; }
}

public sealed class XPlaneException : Exception
{
    public XPlaneException(string message, Exception? inner = null) : base(message, inner) { }
}

/// X-Plane 12 via son Web API intégrée.
/// Flux : REST /capabilities → /datarefs?filter[name]= (résolution des ids) → WebSocket /api/{version}
/// → dataref_subscribe_values → push message type `dataref_update_values`.
public sealed class XPlaneAdapter : ISimulatorAdapter
{
    private readonly XPlaneOptions _options;
    /// <summary>
    /// Maps each resolved dataref id to its spec key. ResolveDatarefsAsync fills it and the receive
    /// loop reads it; ids that are not in the map are ignored.
    /// </summary>
    private readonly Dictionary<long, string> _keyById = new();
    /// <summary>
    /// Holds the latest value per key, cloned so it outlives the JsonDocument that is disposed
    /// after each message.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _values = new();
    /// <summary>
    /// Stays null until the first sample under SimRunningTime that carries running_time.
    /// </summary>
    private DateTime? _clockOriginUtc;
    private double _clockOriginSimSec;

    public string Name { get; private set; } = "X-Plane 12";
    public string ApiVersion { get; private set; } = "v1";
    /// <summary>
    /// Assigned before the required check, so it is filled even when resolution throws.
    /// </summary>
    public IReadOnlyList<string> MissingOptional { get; private set; } = Array.Empty<string>();

    public XPlaneAdapter(XPlaneOptions? options = null) => _options = options ?? new();

    public async IAsyncEnumerable<SimSample> StreamAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Reset so a new stream does not reuse ids, values or the clock origin from an earlier
        // run.
        _keyById.Clear();
        _values.Clear();
        _clockOriginUtc = null;
        using var http = new HttpClient { BaseAddress = _options.BaseUrl, Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        // 1. Version d'API et capacités
        await DetectVersionAsync(http, ct);

        // 2. Résolution des noms de datarefs en ids
        var subscriptions = await ResolveDatarefsAsync(http, ct);

        // 3. WebSocket + subscriptions + boucle de réception
        // (Trame fragmentée : cumul de tous les fragments avant interprétation.)
        using var ws = new ClientWebSocket();
        var uri = new UriBuilder(_options.BaseUrl)
        {
            Scheme = _options.BaseUrl.Scheme == "https" ? "wss" : "ws",
            Path = $"/api/{ApiVersion}",
        }.Uri;
        try { await ws.ConnectAsync(uri, ct); }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException)
        { throw new XPlaneException($"WebSocket connection failed ({uri}).", ex); }

        // The @ prefix lets the C# keyword be used as a member name, and it serializes as
        // "params". The "result" reply to this single request is checked inside the loop.
        var subscribe = new { req_id = 1, type = "dataref_subscribe_values", @params = new { datarefs = subscriptions } };
        await SendAsync(ws, subscribe, ct);

        // Messages larger than 64 KiB arrive over several ReceiveAsync calls, and each chunk is
        // appended to the stream.
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();

        while (!ct.IsCancellationRequested)
        {
            // Empties the stream so each message is parsed on its own.
            stream.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                // A Close frame ends the enumeration with an exception rather than a normal
                // finish.
                if (result.MessageType == WebSocketMessageType.Close)
                { throw new XPlaneException("X-Plane closed the connection (simulator quit?)."); }
                stream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            using var doc = JsonDocument.Parse(stream.ToArray());
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;

            // A result message with no success field counts as a rejection.
            if (type == "result")
            {
                if (!(root.TryGetProperty("success", out var ok) && ok.GetBoolean()))
                {
                    var error = root.TryGetProperty("error_message", out var em) ? em.GetString() : "unknown error";
                    throw new XPlaneException($"X-Plane rejected the subscription: {error}");
                }
                continue;
            }
            // Keys in data are ids written as strings, so they are trimmed and parsed; ids this
            // run did not resolve are skipped.
            if (type == "dataref_update_values" && root.TryGetProperty("data", out var data))
            {
                foreach (var prop in data.EnumerateObject())
                {
                    if (long.TryParse(prop.Name.Trim(), out var id) && _keyById.TryGetValue(id, out var key))
                        _values[key] = prop.Value.Clone();
                }
                // After every required key has arrived once, every later update yields a sample,
                // even if it changed only optional values.
                if (HasRequiredValues())
                    yield return BuildSample();
            }
        }
    }

    private async Task DetectVersionAsync(HttpClient http, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.GetAsync("/api/capabilities", ct);
        }
        catch (HttpRequestException ex)
        { throw new XPlaneException($"X-Plane is not responding at {_options.BaseUrl}. Check that X-Plane 12 (12.1.1 or later) is running " +
                                    $"and that \"Disable Incoming Traffic\" is not ticked in Settings > Network.", ex); }
        // Disposes the response and its content on every path below.
        using var disposeResponse = response;
        if (response.StatusCode == HttpStatusCode.Forbidden)
        { throw new XPlaneException("X-Plane refuses connections: untick \"Disable Incoming Traffic\" in Settings > Network."); }
        // A status other than 403 that is not a success falls back to v1 without reading the body.
        if (!response.IsSuccessStatusCode) { ApiVersion = "v1"; return; }
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var versions = doc.RootElement.GetProperty("api").GetProperty("versions").EnumerateArray()
            .Select(v => v.GetString() ?? "").ToList();
        // For example, ["v1", "v2", "beta"] gives "v2". The numeric comparison ranks v10 above v9,
        // and v1 is used when no entry matches.
        ApiVersion = versions.Where(v => v.StartsWith('v') && int.TryParse(v[1..], out _))
                             .OrderByDescending(v => int.Parse(v[1..])).FirstOrDefault() ?? "v1";
        if (doc.RootElement.TryGetProperty("x-plane", out var xp) && xp.TryGetProperty("version", out var ver))
            Name = "X-Plane " + ver.GetString();
    }

    private async Task<List<object>> ResolveDatarefsAsync(HttpClient http, CancellationToken ct)
    {
        var subscriptions = new List<object>();
        var missingRequired = new List<string>();
        var missingOptional = new List<string>();

        foreach (var spec in XPlaneDatarefs.All)
        {
            // Sends one request per dataref, with the name escaped; only the first entry of data
            // is used.
            var filter = $"/api/{ApiVersion}/datarefs?filter[name]={Uri.EscapeDataString(spec.Name)}&fields=id,name,value_type";
            long? id = null;
            // A failed status is treated as not found, but exceptions thrown by GetAsync reach the
            // caller unwrapped.
            using (var response = await http.GetAsync(filter, ct))
            {
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    var data = doc.RootElement.GetProperty("data");
                    if (data.GetArrayLength() > 0) id = data[0].GetProperty("id").GetInt64();
                }
            }
            if (id is null)
            {
                (spec.Required ? missingRequired : missingOptional).Add(spec.Name);
                continue;
            }
            _keyById[id.Value] = spec.Key;
            // The cast to object lets both anonymous shapes share the conditional. The index is
            // sent only when the spec limits the array elements.
            subscriptions.Add(spec.Indices is null
                ? (object)new { id = id.Value }
                : new { id = id.Value, index = spec.Indices });
        }

        MissingOptional = missingOptional;
        // Names are collected first, so the message lists every missing required dataref.
        if (missingRequired.Count > 0)
            throw new XPlaneException("Required datarefs not found: " + string.Join(", ", missingRequired));
        return subscriptions;
    }

    private static async Task SendAsync(ClientWebSocket ws, object payload, CancellationToken ct)
    {
        // Property names are serialized exactly as written, such as req_id, and each payload goes
        // out as one complete text frame.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>
    /// Checked again after every update message.
    /// </summary>
    private bool HasRequiredValues() => XPlaneDatarefs.All.Where(d => d.Required).All(d => _values.ContainsKey(d.Key));

    private SimSample BuildSample()
    {
        var psi = Num("psi");
        var vx = Num("vx");          // m/s, +Z du repère aéronef X-Plane = axe avant fuselage
        var vz = Num("vz");          // m/s, idem (+X = arrière fuselage)
        var psiRad = Geo.ToRad(psi);
        // Rotation body→horizontal par le cap (projection 2D du vecteur vitesse).
        var northMs = vx * Math.Sin(psiRad) - vz * Math.Cos(psiRad);
        var eastMs = vx * Math.Cos(psiRad) + vz * Math.Sin(psiRad);

        var engRunning = IntArray("eng_running");
        // When eng_count was never received, the length of the eng_running array is used.
        var engCount = (int)Num("eng_count", engRunning.Length);
        var simSpeed = Num("sim_speed", 1);
        var groundMult = Num("ground_speed_mult", 1);
        // A value of zero or less is replaced by 1, and then the larger value wins. For example,
        // sim_speed 1 and ground_speed_mult 4 give 4.
        var simRate = Math.Max(simSpeed <= 0 ? 1 : simSpeed, groundMult <= 0 ? 1 : groundMult);

        // IsHelicopter stays null when the key never arrived, which keeps unknown apart from
        // false.
        return new SimSample
        {
            UtcTime = Now(),
            Latitude = Num("lat"),
            Longitude = Num("lon"),
            AltitudeMslFt = Num("elev") * Geo.FeetPerMeter,
            AltitudeAglFt = Num("agl") * Geo.FeetPerMeter,
            IndicatedAirspeedKt = Num("ias"),
            GroundSpeedKt = Num("gs") * Geo.KnotsPerMeterPerSecond,
            HeadingTrueDeg = Geo.NormalizeBearing(psi),
            VerticalSpeedFpm = Num("vs"),
            PitchDeg = Num("theta"),
            RollDeg = Num("phi"),
            ForwardSpeedKt = northMs * Geo.KnotsPerMeterPerSecond,
            LateralSpeedKt = eastMs * Geo.KnotsPerMeterPerSecond,
            GForce = Num("g", 1),
            OnGround = Num("onground") != 0,
            FuelKg = Num("fuel"),
            TotalWeightKg = Num("weight"),
            EnginesRunning = engRunning.Take(Math.Max(engCount, 0)).Count(e => e != 0),
            EngineCount = engCount,
            ParkingBrakeSet = Num("parkbrake") > 0.5,
            Paused = Num("paused") != 0,
            InReplay = Num("replay") != 0,
            SimRate = simRate,
            Crashed = Num("crashed") != 0,
            Overspeed = Num("over_vne") != 0,
            StallWarning = Num("stall") != 0,
            AircraftIcao = Text("icao"),
            AircraftName = Text("ui_name"),
            Registration = Text("tail"),
            IsHelicopter = _values.ContainsKey("is_helicopter") ? Num("is_helicopter") != 0 : null,
        };
    }

    private DateTime Now()
    {
        // The origin is fixed once per stream, and later times add the elapsed sim seconds to it.
        // For example, running_time 100 at 12:00:00 and a later value of 130 give 12:00:30,
        // whatever the wall clock says. Wall-clock time is used until running_time arrives, or
        // under other clock sources.
        if (_options.Clock == ClockSource.SimRunningTime && _values.ContainsKey("running_time"))
        {
            var simSec = Num("running_time");
            if (_clockOriginUtc is null)
            {
                _clockOriginUtc = DateTime.UtcNow;
                _clockOriginSimSec = simSec; // le premier échantillon fixe l'origine
            }
            return _clockOriginUtc.Value.AddSeconds(simSec - _clockOriginSimSec);
        }
        return DateTime.UtcNow;
    }

    private double Num(string key, double fallback = 0)
    {
        if (!_values.TryGetValue(key, out var v)) return fallback;
        // Arrays from indexed subscriptions yield their first element, and booleans map to 1 or 0.
        // Any other kind, or an empty array, gives the fallback.
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.Array when v.GetArrayLength() > 0 && v[0].ValueKind == JsonValueKind.Number => v[0].GetDouble(),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => fallback,
        };
    }

    private int[] IntArray(string key)
    {
        if (!_values.TryGetValue(key, out var v)) return Array.Empty<int>();
        return v.ValueKind switch
        {
            JsonValueKind.Array => v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : 0).ToArray(),
            JsonValueKind.Number => new[] { (int)v.GetDouble() },
            _ => Array.Empty<int>(),
        };
    }

    private string? Text(string key)
    {
        if (!_values.TryGetValue(key, out var v) || v.ValueKind != JsonValueKind.String) return null;
        try
        {
            // String datarefs arrive as base64. The decoded bytes are cut at the first zero byte,
            // decoded as UTF-8 and trimmed. Blank text gives null, and so does invalid base64
            // through the catch.
            var raw = Convert.FromBase64String(v.GetString() ?? "");
            var idx = Array.IndexOf(raw, (byte)0);
            var text = Encoding.UTF8.GetString(raw, 0, idx < 0 ? raw.Length : idx).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (FormatException) { return null; }
    }
}

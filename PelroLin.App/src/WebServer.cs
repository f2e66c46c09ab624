/*
 * Runs a localhost HTTP listener that serves the crew interface's embedded web assets and a JSON
 * API over the remote server client, the local draft store and the flight tracker. RunAsync
 * accepts each request and hands it to HandleAsync on the thread pool. HandleAsync sends non-API
 * paths to ServeStaticAsync and requires a per-instance random token header on every /api/ call.
 * It then routes on the path segments and HTTP method: a few routes work before sign-in, and the
 * rest need a signed-in session. Exceptions become status codes by type: ServerException keeps its
 * status, validation and JSON errors give 400, and anything else is logged and gives 500. The
 * token reaches the browser only through its substitution into index.html, and Start must be
 * called before RunAsync.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.Tracker.Core;
using PelroLin.Tracker.Msfs;
using PelroLin.Tracker.XPlane;

namespace PelroLin.App;

/// <summary>
/// Local HTTP server (localhost, dynamic port) for the crew interface and its JSON API.
/// </summary>
public sealed class WebServer
{
    /// <summary>
    /// Upper bound on landing zones per flight, enforced by ReadLandingZones when a flight starts.
    /// </summary>
    public const int MaxLandingZones = 5;

    private readonly HttpListener _listener = new();
    /// <summary>
    /// 16 random bytes give 32 uppercase hex characters, generated once per instance, so every run
    /// of the application gets a different API token.
    /// </summary>
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private readonly LocalStore _store;
    private readonly TrackerService _tracker;
    private readonly ServerClient _server;
    private readonly LocalServer _local;
    private readonly Action<string> _log;
    /// <summary>
    /// The compact-window route calls this with ?.Invoke and reports done = false when it is null.
    /// </summary>
    private readonly Action _openCompactWindow;

    /// <summary>
    /// Set at the very start of every request, static or API and before the token check, so
    /// rejected requests also count; it starts at construction time.
    /// </summary>
    public DateTime LastRequestUtc { get; private set; } = DateTime.UtcNow;

    public WebServer(int port, LocalStore store, TrackerService tracker,
        ServerClient server, LocalServer local, Action<string> log, Action openCompactWindow)
    {
        Port = port;
        _store = store;
        _tracker = tracker;
        _server = server;
        _local = local;
        _log = log;
        _openCompactWindow = openCompactWindow;
        // The listener only accepts requests addressed to localhost on this port.
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public int Port { get; }
    public string Url => $"http://localhost:{Port}/";
    /// <summary>
    /// Must run before RunAsync; otherwise the first accept fails and RunAsync returns at once.
    /// </summary>
    public void Start() => _listener.Start();

    public async Task RunAsync(CancellationToken ct)
    {
        // Cancelling stops the listener, which makes the pending GetContextAsync throw and ends
        // the loop below; the empty catch covers a stop after the listener has already stopped.
        using var reg = ct.Register(() => { try { _listener.Stop(); } catch { /* already stopped */ } });
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // Any accept failure, including the one caused by the cancellation Stop, ends the loop
            // quietly.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own unawaited task, so a slow handler never blocks
            // accepting, and handlers may run concurrently over the shared fields. HandleAsync
            // catches its own exceptions.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    /// <summary>
    /// Set by the first request and never reset.
    /// </summary>
    public bool HadRequests { get; private set; }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        LastRequestUtc = DateTime.UtcNow;
        HadRequests = true;
        var req = ctx.Request;
        // AbsolutePath excludes the query string, so routing and asset lookup see only the path.
        var path = req.Url!.AbsolutePath;
        try
        {
            // Static assets need no token; this is how index.html, which carries the token, can be
            // fetched in the first place.
            if (!path.StartsWith("/api/"))
            {
                await ServeStaticAsync(ctx, path);
                return;
            }
            // A missing header reads as null and fails this exact comparison, just like a wrong
            // value.
            if (req.Headers["X-HR-Token"] != _token)
            {
                await JsonAsync(ctx, 403, new { error = "Access denied." });
                return;
            }
            // For example "/api/pireps/<id>/submit" becomes ["api","pireps","<id>","submit"],
            // which the list patterns below match segment by segment.
            var parts = path.Trim('/').Split('/');
            var method = req.HttpMethod;

            // Routes that work without sign-in.
            switch (parts)
            {
                case ["api", "session"] when method == "GET":
                    await JsonAsync(ctx, 200, SessionView());
                    return;
                case ["api", "login"] when method == "POST":
                    await LoginAsync(ctx);
                    return;
                case ["api", "trial"] when method == "POST":
                    await TrialAsync(ctx);
                    return;
                case ["api", "state"] when method == "GET":
                    await JsonAsync(ctx, 200, _tracker.GetState());
                    return;
                case ["api", "window", "compact"] when method == "POST":
                    // Asks the host application to open the compact window.
                    _openCompactWindow?.Invoke();
                    await JsonAsync(ctx, 200, new { done = _openCompactWindow != null });
                    return;
            }
            // Me being null means no signed-in session; every route after this point needs one.
            if (_server.Me == null)
            {
                await JsonAsync(ctx, 401, new { error = "Sign-in required." });
                return;
            }

            switch (parts)
            {
                case ["api", "logout"] when method == "POST":
                    await _server.LogoutAsync();
                    await JsonAsync(ctx, 200, new { done = true });
                    break;
                case ["api", "company"] when method == "GET":
                {
                    // A null company is replaced by an empty config, so the view still renders.
                    var c = await _server.RefreshCompanyAsync(false);
                    await JsonAsync(ctx, 200, CompanyView(c ?? new CompanyConfig()));
                    break;
                }
                case ["api", "company", "config"] when method == "PUT":
                    // The request body is forwarded to the server unchanged. The company is then
                    // refreshed with true, unlike the read route, before the updated view is
                    // returned.
                    await _server.PutAsync("/v1/company/config", await ReadBodyAsync(ctx));
                    var c2 = await _server.RefreshCompanyAsync(true);
                    await JsonAsync(ctx, 200, CompanyView(c2 ?? new CompanyConfig()));
                    break;
                case ["api", "profile"] when method == "GET":
                    await JsonAsync(ctx, 200, await _server.GetAsync("/v1/profile"));
                    break;
                case ["api", "places"] when method == "GET":
                    await JsonAsync(ctx, 200, SearchPlaces(req.QueryString["q"] ?? ""));
                    break;
                // The segment is URL-decoded before lookup; an unknown code answers 404 with an
                // error object instead of the place.
                case ["api", "places", var code] when method == "GET":
                {
                    var p = ResolvePlace(Uri.UnescapeDataString(code));
                    await JsonAsync(ctx, p == null ? 404 : 200, p != null ? p : new { error = "Unknown place." });
                    break;
                }
                case ["api", "flightplan"] when method == "POST":
                    await JsonAsync(ctx, 200, ExportFlightPlan(await ReadBodyAsync(ctx)));
                    break;
                case ["api", "flightplan", "open"] when method == "POST":
                {
                    var body = await ReadBodyAsync(ctx);
                    // Only a string "path" field is read. done tells whether Explorer was
                    // launched.
                    await JsonAsync(ctx, 200, new { done = OpenFlightPlanFolder(body["path"]?.GetValue<string>()) });
                    break;
                }
                case ["api", "missions"] when method == "POST":
                {
                    var body = await ReadBodyAsync(ctx);
                    await JsonAsync(ctx, 200, await GenerateMissionsAsync(body));
                    break;
                }
                case ["api", "activity"] when method == "GET":
                    await JsonAsync(ctx, 200, await _server.GetAsync("/v1/activity"));
                    break;
                case ["api", "queue-count"] when method == "GET":
                    await JsonAsync(ctx, 200, new { count = await _server.QueueCountAsync() });
                    break;
                case ["api", "pireps"] when method == "GET":
                    await JsonAsync(ctx, 200, await ListPirepsAsync(req.QueryString["scope"] ?? "mine"));
                    break;
                // Ids that fail IsId do not match here and fall through to the 404 default.
                case ["api", "pireps", var id] when method == "GET" && IsId(id):
                    await DetailAsync(ctx, id);
                    break;
                case ["api", "pireps", var id, "submit"] when method == "POST" && IsId(id):
                    await SubmitAsync(ctx, id);
                    break;
                case ["api", "pireps", var id, "review"] when method == "POST" && IsId(id):
                {
                    // InvalidateQueue follows the review post, as it does in SubmitAsync, because
                    // a review changes the review queue.
                    var json = await _server.PostAsync($"/v1/pireps/{id}/review", await ReadBodyAsync(ctx));
                    _server.InvalidateQueue();
                    await JsonAsync(ctx, 200, json);
                    break;
                }
                case ["api", "pilots"] when method == "GET":
                    await JsonAsync(ctx, 200, await _server.GetAsync("/v1/pilots"));
                    break;
                case ["api", "pilots"] when method == "POST":
                    await JsonAsync(ctx, 200, await _server.PostAsync("/v1/pilots", await ReadBodyAsync(ctx)));
                    break;
                // A non-numeric id does not match and ends as 404. The parsed int is what goes
                // into the URL, so "007" is sent as 7.
                case ["api", "pilots", var idText] when method == "PATCH" && int.TryParse(idText, out var pid):
                    await JsonAsync(ctx, 200, await _server.PatchAsync($"/v1/pilots/{pid}", await ReadBodyAsync(ctx)));
                    break;
                case ["api", "pilots", var idText, "invite"] when method == "POST" && int.TryParse(idText, out var pid2):
                    await JsonAsync(ctx, 200, await _server.PostAsync($"/v1/pilots/{pid2}/invite", null));
                    break;
                case ["api", "flights", "start"] when method == "POST":
                    await StartFlightAsync(ctx);
                    break;
                case ["api", "flights", "stop"] when method == "POST":
                    await JsonAsync(ctx, 200, new { state = _tracker.StopFlight() });
                    break;
                // Also reached for a known path with the wrong HTTP method.
                default:
                    await JsonAsync(ctx, 404, new { error = "Not found." });
                    break;
            }
        }
        catch (ServerException ex)
        {
            // A rejected session while signed out is reported as expired.
            await JsonAsync(ctx, (int)ex.Status, new { error = ex.Message, expired = ex.IsUnauthorized && _server.Me == null });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException)
        {
            // Validation failures thrown inside the handlers, and malformed bodies rejected by
            // ReadBodyAsync, become 400 with their message shown to the user.
            await JsonAsync(ctx, 400, new { error = ex.Message });
        }
        catch (Exception ex)
        {
            // The full exception goes to the log while the client gets only a generic message.
            _log($"Error {path}: {ex}");
            // Writing the error can fail too when the connection is gone, so it is guarded.
            try { await JsonAsync(ctx, 500, new { error = "Internal application error." }); }
            catch { /* client reset the connection */ }
        }
    }

    /// <summary>
    /// Exactly 32 hex digits in either case, for example a GUID without dashes.
    /// </summary>
    private static bool IsId(string id)
        => id.Length == 32 && id.All(Uri.IsHexDigit);

    private object SessionView()
    {
        var s = _server.Session;
        // An empty stored address falls back to the default server.
        var url = string.IsNullOrEmpty(s.ServerUrl) ? ServerDefaults.Url : s.ServerUrl;
        // Signed out while pointing at the local trial server: fall back to the default server address.
        if (_server.Me == null && _local.IsMine(url) && !string.IsNullOrEmpty(ServerDefaults.Url))
            url = ServerDefaults.Url;
        // isLocal is computed after the fallback above, so a signed-out trial session reports the
        // default server as not local.
        return new
        {
            signedIn = _server.Me != null,
            serverUrl = url,
            isLocal = _local.IsMine(url),
            localUrl = _local.Url,
            company = s.Company,
            login = s.Login,
            me = _server.Me
        };
    }

    private async Task LoginAsync(HttpListenerContext ctx)
    {
        var b = await ReadBodyAsync(ctx);
        // Returns the trimmed value, or throws the given message when the field is missing, null
        // or whitespace only.
        static string T(JsonObject o, string k, string msg)
            => o[k]?.GetValue<string>()?.Trim() is { Length: > 0 } v ? v : throw new ArgumentException(msg);
        // The password is not trimmed; only emptiness is checked.
        var password = b["password"]?.GetValue<string>() ?? "";
        if (password.Length == 0)
            throw new ArgumentException("Enter your password.");
        var invite = b["inviteCode"]?.GetValue<string>()?.Trim();
        // The 8-character minimum applies only when an invite code is given, that is when an
        // account is being activated.
        if (!string.IsNullOrEmpty(invite) && password.Length < 8)
            throw new ArgumentException("Choose a password of at least 8 characters.");
        // An empty invite code attempts a normal sign-in; activation only happens when requested explicitly.
        await _server.LoginAsync(T(b, "server", "Enter the server address."),
            T(b, "company", "Enter your company code."), T(b, "login", "Enter your pilot ID."), password,
            string.IsNullOrEmpty(invite) ? null : invite);
        // Logged only after LoginAsync succeeds; a failed sign-in throws before this line.
        _log($"Signed in: {_server.PilotLogin} ({_server.Session.Company})");
        await JsonAsync(ctx, 200, SessionView());
    }

    private async Task TrialAsync(HttpListenerContext ctx)
    {
        // Start is called on every trial request. If the trial server is still not running
        // afterwards, its port belongs to another copy of the application.
        _local.Start();
        if (!_local.Running)
            throw new InvalidOperationException("The trial server is already running in another copy of the application. Sign in with the address " +
                _local.Url + " and the credentials its administrator gave you.");
        // EnsureTrial prepares the trial company under the store root from the example config and
        // returns the credentials used to sign in.
        var (company, login, password) = _local.EnsureTrial(_store.Root, LocalServer.ExampleConfig());
        await _server.LoginAsync(_local.Url, company, login, password, null);
        _log($"Trial mode: signed in as {login} ({company})");
        await JsonAsync(ctx, 200, SessionView());
    }

    private async Task StartFlightAsync(HttpListenerContext ctx)
    {
        var body = await ReadBodyAsync(ctx);
        // The company is needed to check the aircraft and registration, so a missing company
        // aborts with 400.
        var company = await _server.RefreshCompanyAsync(false) ?? throw new InvalidOperationException("Company unavailable.");
        // A missing flag means a scheduled flight.
        var charter = body["charter"]?.GetValue<bool>() ?? false;
        string Req(string key) => body[key]?.GetValue<string>()?.Trim() is { Length: > 0 } v ? v : throw new ArgumentException("Missing field: " + key);
        var aircraftName = Req("aircraft");
        // The aircraft name must match a fleet entry exactly, with case-sensitive comparison.
        var fleetType = company.Fleet.FirstOrDefault(f => f.Name == aircraftName)
            ?? throw new ArgumentException("Unknown aircraft in the company fleet.");
        var registration = Req("registration");
        // The registration must be one listed for that fleet type.
        if (!fleetType.Registrations.Contains(registration))
            throw new ArgumentException("Unknown registration for this aircraft.");
        var departure = Req("departure").ToUpperInvariant();
        var arrival = Req("arrival").ToUpperInvariant();
        // Landing zones are checked before the flight code, so zone errors are reported first.
        var zones = ReadLandingZones(body["landingZones"] as JsonArray, fleetType.Category, company, departure, arrival);
        // Scheduled flights require a flight number; charters take an optional reference (16 characters at most).
        string? code;
        if (!charter)
        {
            code = Req("code");
        }
        else
        {
            var cref = body["code"]?.GetValue<string>()?.Trim();
            // Empty becomes "Charter"; "MEDEVAC-NORTH-VALLEY" (20 characters) is cut to
            // "MEDEVAC-NORTH-VA".
            code = string.IsNullOrEmpty(cref) ? "Charter" : cref.Length > 16 ? cref[..16] : cref;
        }
        // Via is optional: it is trimmed and uppercased, and empty becomes null. PilotName falls
        // back to the login.
        var plan = new FlightPlan(code, departure, arrival,
            Via: body["via"]?.GetValue<string>()?.Trim().ToUpperInvariant() is { Length: > 0 } v ? v : null,
            AircraftName: aircraftName,
            Registration: registration,
            Category: fleetType.Category,
            IsCharter: charter,
            PilotId: _server.PilotLogin,
            PilotName: _server.PilotName ?? _server.PilotLogin,
            LandingZones: zones);
        // The tracker state returned by StartFlight is echoed to the client.
        var state = _tracker.StartFlight(plan);
        await JsonAsync(ctx, 200, new { state });
    }

    private object CompanyView(CompanyConfig c)
    {
        // Map: places defined by the company, plus the atlas airports used by schedules, fleet bases and the pilot's hubs.
        var places = new Dictionary<string, object>();
        // Company places are added first, so their entries win over atlas airports with the same
        // code.
        foreach (var (code, p) in c.Places)
            places[code] = new { p.Name, p.Latitude, p.Longitude, company = true };
        var profile = _server.Me?["profile"];
        // Codes come from schedule departures, arrivals and vias, fleet bases, and the profile's
        // hub and nextHub. Empty codes, codes already present and codes unknown to the atlas are
        // skipped.
        foreach (var code in c.Schedule.SelectMany(f => new[] { f.Departure, f.Arrival, f.Via })
            .Concat(c.Fleet.Select(f => f.Base))
            .Concat(new[] { profile?["hub"]?.ToString(), profile?["nextHub"]?.ToString() }))
        {
            if (string.IsNullOrEmpty(code) || places.ContainsKey(code)) continue;
            var a = AirportDb.Find(code);
            if (a != null)
                places[a.Code] = new { a.Name, a.Latitude, a.Longitude, company = false, type = a.TypeLabel };
        }
        return new
        {
            c.Name, c.Code,
            places,
            hubs = c.Places.Keys.OrderBy(k => k).ToList(),
            c.Fleet,
            c.Schedule,
            c.CharterRules,
            publicSite = c.PublicSite ?? new PublicSite(false, "", true, true, true, true),
            publicUrl = _server.Session.ServerUrl
        };
    }

    /// <summary>Coordinates of a place for the client: company places (hubs, diversions) take precedence, then the Atlas.</summary>
    private object? ResolvePlace(string code)
    {
        // Input such as " lsgg" is normalised to "LSGG" before both lookups.
        code = code.Trim().ToUpperInvariant();
        // When no company is loaded, the comparison with true fails and lookup goes straight to
        // the atlas.
        if (_server.Company?.Places.TryGetValue(code, out var p) == true)
            return new { code, name = p.Name, p.Latitude, p.Longitude, company = true, type = "Company place" };
        var a = AirportDb.Find(code);
        // Null here makes the route answer 404.
        return a == null ? null : new { a.Code, name = a.Name, a.Latitude, a.Longitude, company = false, type = a.TypeLabel, a.Country };
    }

    /// <summary>Suggestions for place search fields: company search + complete Atlas airport list.</summary>
    private object SearchPlaces(string q)
    {
        q = q.Trim();
        var results = new List<object>();
        // Queries shorter than two characters return an empty list.
        if (q.Length < 2) return results;
        // Company places match by code prefix or name substring, ignoring case; all matches are
        // added with no cap.
        if (_server.Company is { } c)
            foreach (var (code, p) in c.Places)
                if (code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                    || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    results.Add(new { code, name = p.Name, p.Latitude, p.Longitude, company = true, type = "Company place" });
        // The atlas limit is 20 minus the company hits, capped at 10 hits: 0 hits give 20 atlas
        // results, 3 give 17, 15 give 10. The atlas therefore always gets at least 10 slots, and
        // the total can pass 20.
        foreach (var a in AirportDb.Search(q, 20 - Math.Min(results.Count, 10)))
            results.Add(new { a.Code, name = a.Name, a.Latitude, a.Longitude, company = false, type = a.TypeLabel, a.Country });
        return results;
    }

    private async Task<object> GenerateMissionsAsync(JsonObject body)
    {
        var company = await _server.RefreshCompanyAsync(false) ?? throw new InvalidOperationException("Company unavailable.");
        // Any kind other than "plane", including a missing one, means helicopter.
        var kind = body["kind"]?.GetValue<string>() == "plane" ? "plane" : "heli";
        var baseCode = (body["base"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
        // The base must resolve through the company's FindPlace, or the request fails with 400.
        var basePlace = company.FindPlace(baseCode)
            ?? throw new ArgumentException("Unknown base: " + baseCode + ". Enter an ICAO code (e.g. LSGG).");
        var aircraftName = body["aircraft"]?.GetValue<string>();
        var fleetType = company.Fleet.FirstOrDefault(f => f.Name == aircraftName)
            ?? throw new ArgumentException("Choose an aircraft from the fleet.");
        // The range text defaults to "medium" and is passed to the generator as is. Six missions
        // are requested.
        var range = body["range"]?.GetValue<string>() ?? "medium";
        var missions = MissionGenerator.Generate(kind, basePlace, baseCode, company.Code, fleetType, range, 6, null);
        // An empty result becomes a 400 with a message chosen by aircraft kind.
        if (missions.Count == 0)
            throw new InvalidOperationException(kind == "heli"
                ? "No mission could be generated around this base (no hospital heliport nearby)."
                : "No airport found in this distance range. Try another range.");
        return missions;
    }

    private static List<LandingZone> ReadLandingZones(JsonArray? items, AircraftCategory category, CompanyConfig company,
        string departure, string arrival)
    {
        var zones = new List<LandingZone>();
        // No zones is valid for every aircraft category; the checks below apply only when zones
        // are given.
        if (items == null || items.Count == 0) return zones;
        if (category != AircraftCategory.Helicopter)
            throw new ArgumentException("LZs are for helicopters only.");
        if (items.Count > MaxLandingZones)
            throw new ArgumentException($"Maximum {MaxLandingZones} LZs per flight.");
        // Departure and arrival places that do not resolve are dropped, so the distance check only
        // covers known bases.
        var bases = new[] { company.FindPlace(departure), company.FindPlace(arrival) }.Where(p => p != null).ToList();
        foreach (var item in items)
        {
            // Missing or null coordinates become NaN. Every comparison with NaN is false, so the
            // range check below rejects them.
            var lat = item?["latitude"]?.GetValue<double>() ?? double.NaN;
            var lon = item?["longitude"]?.GetValue<double>() ?? double.NaN;
            if (!(lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180))
                throw new ArgumentException("Invalid LZ position.");
            var name = item?["name"]?.GetValue<string>()?.Trim();
            // An unnamed third zone becomes "LZ 3". Names are cut to 40 characters.
            if (string.IsNullOrEmpty(name)) name = $"LZ {zones.Count + 1}";
            if (name.Length > 40) name = name[..40];
            // A repeated name, ignoring case, gets the position suffix: a second "Ridge" becomes
            // "Ridge (2)". The suffix is added after the 40-character cut.
            if (zones.Any(z => z.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                name = $"{name} ({zones.Count + 1})";
            // Any zone less than 1 NM from the departure or arrival place rejects the whole
            // request.
            foreach (var b in bases)
                if (Geo.DistanceNm(lat, lon, b!.Latitude, b.Longitude) < 1.0)
                    throw new ArgumentException($"LZ \"{name}\" is less than 1 NM from {b.Name}: place it further from the base.");
            // Coordinates are stored rounded to 6 decimals, about 0.1 m of latitude.
            zones.Add(new LandingZone { Name = name, Latitude = Math.Round(lat, 6), Longitude = Math.Round(lon, 6) });
        }
        return zones;
    }

    private async Task<JsonArray> ListPirepsAsync(string scope)
    {
        // Only the three list names are accepted; anything else is a 400.
        if (scope is not ("mine" or "queue" or "reviewed")) throw new ArgumentException("Unknown list.");
        var list = await _server.GetArrayAsync("/v1/pireps?scope=" + scope);
        // Queue and reviewed lists come back exactly as the server sent them.
        if (scope != "mine") return list;
        // In "mine": local drafts not known to the server are added, except the active flight.
        var activeId = _tracker.ActiveFlightId;
        // Nodes are deep-cloned because a JsonNode that already belongs to the server array cannot
        // be placed in the new array.
        var items = list.Select(n => n!.DeepClone()).ToList();
        var known = items.Select(n => n["id"]?.GetValue<string>()).ToHashSet();
        foreach (var s in _store.Drafts(_server.PilotLogin))
        {
            // Drafts already known to the server, and the flight currently being tracked, are left
            // out.
            if (s.Id == activeId || known.Contains(s.Id)) continue;
            items.Add(JsonSerializer.SerializeToNode(LocalSummary(s), TrackerJson.Options)!);
        }
        // Sorted by the date text, newest first; entries without a date sort last.
        return new(items.OrderByDescending(n => n["date"]?.ToString()).ToArray());
    }

    private static object LocalSummary(StoredPirep s)
    {
        var p = s.Pirep;
        // This entry marks a local draft: status is always Draft and active true. errorCount
        // counts Critical events and warningCount counts Warning events. landings keeps only
        // entries with no Stop, each with its vertical speed rounded. A missing flight number
        // shows as a dash.
        return new
        {
            id = s.Id,
            flightNumber = p.FlightNumber ?? "—",
            departure = p.DeclaredDeparture,
            arrival = p.DeclaredArrival,
            via = s.Meta.Via,
            aircraft = p.AircraftName ?? p.AircraftIcao,
            registration = p.Registration,
            category = p.Category,
            charter = p.IsCharter,
            pilotId = p.PilotId,
            pilotName = p.PilotName,
            date = p.TrackingStartUtc,
            complete = p.Complete,
            status = PirepStatus.Draft,
            confidence = p.Confidence,
            errorCount = p.Events.Count(e => e.Severity == EventSeverity.Critical),
            warningCount = p.Events.Count(e => e.Severity == EventSeverity.Warning),
            landings = p.Landings.Where(l => l.Stop == null).Select(l => Math.Round(l.VerticalSpeedFpm)).ToList(),
            lzs = p.LandingZones.Select(z => z.Name).ToList(),
            flightTime = p.FlightTimeMinutes,
            blockTime = p.BlockTimeMinutes,
            fuelUsed = p.FuelUsedKg,
            distance = p.DistanceNm,
            active = true
        };
    }

    private async Task DetailAsync(HttpListenerContext ctx, string id)
    {
        var company = _server.Company ?? new CompanyConfig();
        var draft = _store.Find(id);
        // Only this pilot's drafts that were never uploaded are shown from disk; everything else
        // is fetched from the server.
        if (draft is { Meta.Uploaded: false } && draft.Pirep.PilotId == _server.PilotLogin)
        {
            // Not uploaded yet: the pilot sees the local analysis; the server's checks are not available.
            var trace = LocalStore.ReadTrace(draft.Folder);
            // Thins the trace to about 800 points: 4,000 points give step 5 and 800 kept. Under
            // 1,600 points the step stays 1 or 2, and the last point is always kept.
            var step = Math.Max(1, trace.Count / 800);
            await JsonAsync(ctx, 200, Detail(JsonSerializer.SerializeToNode(LocalSummary(draft), TrackerJson.Options)!,
                draft.Pirep, new { status = PirepStatus.Draft, via = draft.Meta.Via,
                    pilotComment = draft.Meta.PilotComment, uploaded = false },
                new JsonArray(), trace.Where((_, i) => i % step == 0 || i == trace.Count - 1)
                    .Select(t => (object)new { t.Time, t.Lat, t.Lon, t.AglFt, t.AltFt }).ToList(),
                draft.Meta.Via, company));
            return;
        }
        // Server copy: a null deserialised pirep becomes an empty one, and server checks are
        // included when present.
        var json = await _server.GetAsync("/v1/pireps/" + id);
        var summary = json["summary"]!;
        var pirep = JsonSerializer.Deserialize<Pirep>(json["pirep"]!, TrackerJson.Options) ?? new Pirep();
        var via = summary["via"]?.GetValue<string>();
        await JsonAsync(ctx, 200, Detail(summary, pirep,
            new { status = summary["status"]?.GetValue<string>(), via,
                pilotComment = summary["pilotComment"]?.GetValue<string>(),
                staffComment = summary["staffComment"]?.GetValue<string>(),
                reviewedBy = summary["reviewedBy"]?.GetValue<string>(),
                uploaded = true },
            summary["checks"]?.DeepClone() ?? new JsonArray(),
            LocalStore.DecodeTrace(json["trace"]?.GetValue<string>(), pirep.TrackingStartUtc), via, company));
    }

    private static object Detail(JsonNode summary, Pirep pirep, object meta, JsonNode checks, List<object> trace, string? via, CompanyConfig company)
    {
        // offDestNm is the distance from the last landing to the declared arrival; it stays null
        // without a resolvable destination or without any landing.
        var dest = company.FindPlace(pirep.DeclaredArrival);
        double? offDestNm = null;
        if (dest != null && pirep.Landings.Count > 0)
        {
            var last = pirep.Landings[^1];
            offDestNm = Geo.DistanceNm(last.Latitude, last.Longitude, dest.Latitude, dest.Longitude);
        }
        return new
        {
            summary, pirep, meta, checks, trace,
            departure = company.FindPlace(pirep.DeclaredDeparture),
            arrival = dest,
            viaPlace = company.FindPlace(via),
            offDestNm
        };
    }

    private async Task SubmitAsync(HttpListenerContext ctx, string id)
    {
        // Order of checks: the draft must exist on this PC, not be uploaded yet, and belong to the
        // signed-in pilot, ignoring case.
        var stored = _store.Find(id) ?? throw new ArgumentException("Flight not found on this PC.");
        if (stored.Meta.Uploaded) throw new InvalidOperationException("This PIREP has already been submitted.");
        if (!string.Equals(stored.Pirep.PilotId, _server.PilotLogin, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This flight belongs to another pilot.");
        var body = await ReadBodyAsync(ctx);
        var comment = body["comment"]?.GetValue<string>()?.Trim();
        // The payload bundles the pirep, the encoded on-disk trace, the via and the trimmed
        // comment, with an empty comment sent as null.
        var payload = new JsonObject
        {
            ["pirep"] = JsonSerializer.SerializeToNode(stored.Pirep, TrackerJson.Options),
            ["trace"] = LocalStore.EncodeTrace(LocalStore.ReadTrace(stored.Folder)),
            ["via"] = stored.Meta.Via,
            ["comment"] = string.IsNullOrEmpty(comment) ? null : comment
        };
        // The local metadata changes only after the server accepts the post, so a failed upload
        // leaves the draft as it was and it can be submitted again.
        await _server.PostAsync("/v1/pireps", payload);
        stored.Meta.PilotComment = string.IsNullOrEmpty(comment) ? null : comment;
        stored.Meta.Status = PirepStatus.Pending;
        stored.Meta.Uploaded = true;
        stored.Meta.SubmittedUtc = DateTime.UtcNow;
        // Saving Uploaded = true is what keeps this draft out of the local branch of DetailAsync
        // and blocks a second submit.
        _store.SaveMeta(stored.Folder, stored.Meta);
        _server.InvalidateQueue();
        _log("PIREP " + stored.Pirep.FlightNumber + " submitted to the server");
        // The trace remains on disk; the pilot's list merges local and server entries.
        await JsonAsync(ctx, 200, new { id, status = "Pending" });
    }

    private async Task ServeStaticAsync(HttpListenerContext ctx, string path)
    {
        // "/" and "/index.html" both serve index.html; other paths lose their leading slash and
        // become the resource name.
        var name = path is "/" or "/index.html" ? "index.html" : path.TrimStart('/');
        // Names with ".." or a backslash are refused outright.
        if (name.Contains("..") || name.Contains('\\'))
        {
            await JsonAsync(ctx, 404, new { error = "Not found." });
            return;
        }
        var asm = Assembly.GetExecutingAssembly();
        // Assets are embedded resources named "wwwroot/<name>"; a missing resource gives 404.
        using var stream = asm.GetManifestResourceStream("wwwroot/" + name);
        if (stream == null) { await JsonAsync(ctx, 404, new { error = "Not found." }); return; }
        byte[] bytes;
        // PNG files are copied as raw bytes. Every other asset is read as text so the token can be
        // substituted, then written back as UTF-8.
        if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            bytes = ms.ToArray();
        }
        else
        {
            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync();
            // The interface token (32 hex characters) is injected into the HTML.
            if (name == "index.html")
                text = text.Replace("__HR_TOKEN__", _token);
            bytes = Encoding.UTF8.GetBytes(text);
        }
        // The content type follows the file extension, and unknown extensions fall back to
        // octet-stream.
        ctx.Response.ContentType = Path.GetExtension(name) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
        // The port may be reused by another instance after a restart: assets are never cached.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        // Stops browsers from guessing a type other than the declared one.
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// Exported plans live under the store root, and OpenFlightPlanFolder only accepts paths under
    /// it or under the X-Plane folders.
    /// </summary>
    private string FlightPlansFolder => Path.Combine(_store.Root, "Flight plans");

    /// <summary>Coordinates for a flight-plan waypoint: company places, then the atlas, then the
    /// coordinates given by the caller. Unknown code without coordinates → null (the point is skipped).</summary>
    private PlanPoint? PlanPointFor(string? code, double? lat = null, double? lon = null, string? name = null)
    {
        // A null or blank code yields null.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0) return null;
        if (_server.Company?.Places.TryGetValue(code, out var p) == true)
            return new PlanPoint(code, p.Name, p.Latitude, p.Longitude, false);
        if (AirportDb.Find(code) is { } a)
            return new PlanPoint(a.Code, a.Name, a.Latitude, a.Longitude, FlightPlanExporter.LooksLikeIcao(a.Code));
        // Caller coordinates are used only when neither lookup knows the code, and both must be
        // present.
        return lat is { } la && lon is { } lo ? new PlanPoint(code, name ?? code, la, lo, false) : null;
    }

    private object ExportFlightPlan(JsonObject b)
    {
        // S and D return null for fields of the wrong JSON kind, so bad types here are treated as
        // missing instead of throwing.
        string? S(string k) => b[k] is { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        double? D(string k) => b[k] is { } v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;
        var format = (S("format") ?? "").ToLowerInvariant();
        if (!FlightPlanExporter.Formats.Contains(format)) throw new ArgumentException("Unknown flight plan format.");
        var dep = PlanPointFor(S("departure")) ?? throw new ArgumentException("Unknown departure: " + S("departure"));
        // A blank arrival makes a round trip back to the departure.
        var destCode = string.IsNullOrWhiteSpace(S("arrival")) ? dep.Ident : S("arrival")!;
        var arr = PlanPointFor(destCode) ?? throw new ArgumentException("Unknown arrival: " + destCode);
        var points = new List<PlanPoint> { dep };
        // Zone points go between the departure and the via point. Only objects with numeric
        // coordinates count, and numbering follows the accepted zones: if the second entry is
        // skipped, the third becomes LZ2.
        if (b["landingZones"] is JsonArray lzs)
        {
            var n = 1;
            foreach (var z in lzs.OfType<JsonObject>())
            {
                if (z["latitude"] is { } la && la.GetValueKind() == JsonValueKind.Number
                    && z["longitude"] is { } lo && lo.GetValueKind() == JsonValueKind.Number)
                {
                    var zone = z["name"] is { } zn && zn.GetValueKind() == JsonValueKind.String ? zn.GetValue<string>() : $"LZ {n}";
                    points.Add(new PlanPoint($"LZ{n}", zone, la.GetValue<double>(), lo.GetValue<double>(), false));
                    n++;
                }
            }
        }
        // Via is added after the zones and before the arrival, only when it resolves.
        if (PlanPointFor(S("via"), D("viaLatitude"), D("viaLongitude"), S("viaName")) is { } via) points.Add(via);
        points.Add(arr);
        var heli = string.Equals(S("category"), "Helicopter", StringComparison.OrdinalIgnoreCase);
        var routeName = string.IsNullOrWhiteSpace(S("code")) ? "Charter" : S("code")!;
        // For example "Charter LSGG to LSZH" when no code is given.
        var title = $"{routeName} {dep.Ident} to {arr.Ident}";
        var content = FlightPlanExporter.Build(format, title, points, heli);
        Directory.CreateDirectory(FlightPlansFolder);
        var fileName = FlightPlanExporter.FileName(routeName, dep.Ident, arr.Ident, format);
        var path = Path.Combine(FlightPlansFolder, fileName);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));
        var installed = new List<string>();
        // X-Plane plans are also copied to each detected FMS folder. A folder that cannot be
        // written is skipped and left out of installed.
        if (format == "xplane")
            foreach (var folder in FlightPlanExporter.XPlaneFmsFolders())
            {
                try
                {
                    var copy = Path.Combine(folder, fileName);
                    File.WriteAllText(copy, content, new UTF8Encoding(false));
                    installed.Add(copy);
                }
                catch { /* location not writable: part of export remains usable */ }
            }
        _log("Flight plan exported (" + format + "): " + path + (installed.Count > 0 ? " + " + string.Join(", ", installed) : ""));
        return new { path, fileName, folder = FlightPlansFolder, installed, waypoints = points.Count };
    }

    private bool OpenFlightPlanFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        var full = Path.GetFullPath(path);
        // The separator is appended before the prefix test, so a sibling such as "Flight plans2"
        // does not count as inside "Flight plans".
        var allowed = new[] { FlightPlansFolder }.Concat(FlightPlanExporter.XPlaneFmsFolders())
            .Any(d => full.StartsWith(Path.GetFullPath(d) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (!allowed || !OperatingSystem.IsWindows()) return false;
        // Explorer opens with the file selected; any launch failure returns false.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + full + "\""); return true; }
        catch { return false; }
    }

    private static async Task<JsonObject> ReadBodyAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        // An empty body becomes {}. Valid JSON that is not an object throws ArgumentException, and
        // malformed JSON throws JsonException; both end as 400.
        return JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject ?? throw new ArgumentException("Invalid request.");
    }

    private static async Task JsonAsync(HttpListenerContext ctx, int status, object payload)
    {
        // The payload is serialised with the compact options. The response is then closed, so each
        // request gets exactly one JSON or asset response.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, TrackerJson.Compact);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}

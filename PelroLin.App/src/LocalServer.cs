/*
 * Runs a local HTTP JSON API on localhost that keeps companies, users, sessions and pilot reports
 * (pireps) in one JSON file, and serves sign-in, account administration, pirep submission with
 * server-side checks, review, pilot profiles and an optional public data feed. Start opens an
 * HttpListener, and AcceptLoop hands each request to HandleAsync on the thread pool; HandleAsync
 * reads the body and then runs Route while holding the shared lock. Route matches path and method,
 * checks the bearer token for every route except the root, public, health, setup, login and
 * activation routes, and dispatches to a handler. Handlers report failures by throwing HttpError
 * through Fail, and HandleAsync turns that into a JSON error body with the matching status. The
 * whole database lives in _db, which the constructor loads once and which Save writes back after
 * each change. EnsureTrial takes the same lock to create or repair the trial company and its
 * administrator.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelroLin.App;

/// <summary>
/// Serveur d'essai local de l'application. Il expose les routes et
/// l'authentification attendues par le client : la connexion par
/// société/pilote/mot de passe marche pour de vrai, la société d'essai est
/// peuplée à partir d'un modèle (lieux, flotte, programme), et les pireps
/// soumis depuis l'application y sont enregistrés. Tout reste sur le PC : la
/// base est un simple fichier JSON, sans dépendance.
/// </summary>
public sealed class LocalServer
{
    public const int DefaultPort = 47390;

    /// <summary>Société d'essai : créée automatiquement, toujours rejouable à blanc.</summary>
    public const string TrialCompanyCode = "DEMO";

    /// <summary>
    /// Login of the trial administrator. EnsureTrial creates this user in the trial company and
    /// builds its password hash from this login and the trial company code.
    /// </summary>
    public const string TrialAdminLogin = "ADMIN";

    /// <summary>
    /// Session lifetime in days; OpenSession converts it to minutes (30 × 24 × 60 = 43,200) for the
    /// expiry timestamp.
    /// </summary>
    private const int SessionDays = 30;
    /// <summary>
    /// Invite codes expire this many days after they are issued by company setup, an admin invite,
    /// pilot creation or an invite reset.
    /// </summary>
    private const int InviteDays = 14;
    /// <summary>
    /// RecordFailure locks the account once the failed sign-in or activation count reaches this
    /// value.
    /// </summary>
    private const int MaxFailedLogins = 10;
    /// <summary>
    /// Length of each lock, counted from the failure that set it.
    /// </summary>
    private const int LockMinutes = 15;
    /// <summary>
    /// Upper bound on the decoded size of a submitted flight track, checked after base64 decoding,
    /// so the stored base64 text can be about a third larger.
    /// </summary>
    private const int MaxTraceBytes = 1_500_000;
    /// <summary>
    /// Upper bound, in characters, on the serialized pirep object; the surrounding request body has
    /// its own larger limit in Route.
    /// </summary>
    private const int MaxPirepJson = 400_000;
    /// <summary>
    /// Body size limit, in characters, for a configuration sent with PUT /v1/company/config.
    /// </summary>
    private const int MaxConfigJson = 200_000;

    /// <summary>
    /// The only permission names a staff account can hold. CleanRole drops any other name, and
    /// admins are treated as holding all of them.
    /// </summary>
    private static readonly string[] Permissions = { "pireps", "pilots", "operations" };
    /// <summary>
    /// The client never sends its password here, only this 64-character lowercase hex key. The
    /// server salts it and hashes it again before storing or comparing it.
    /// </summary>
    private static readonly Regex ClientKeyPattern = new("^[0-9a-f]{64}$");
    /// <summary>
    /// Format of a place code after trimming and upper-casing: 2 to 12 characters from A–Z, 0–9,
    /// '_' or '-'. For example "LSGG" matches and "X" does not.
    /// </summary>
    private static readonly Regex PlaceCode = new("^[A-Z0-9_-]{2,12}$");
    /// <summary>
    /// Compact JSON for the database file.
    /// </summary>
    private static readonly JsonSerializerOptions DbJson = new() { WriteIndented = false };

    /// <summary>
    /// Full path of the database file; Save writes a sibling ".tmp" file next to it first.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// When null or empty, both setup routes reject every request with 403.
    /// </summary>
    private readonly string? _setupKey;
    private readonly Action<string> _log;
    /// <summary>
    /// Null until Start succeeds; Running and AcceptLoop read it to know whether the server is
    /// listening.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// In-memory copy of the whole database. It is read and changed only under _lock, and handlers
    /// that change it call Save afterwards.
    /// </summary>
    private LocalDb _db;
    /// <summary>
    /// Serializes Start, EnsureTrial and every call to Route, so reads, changes and Save never run
    /// at the same time.
    /// </summary>
    private readonly object _lock = new();

    public LocalServer(string dataFolder, int port, Action<string> log, string? setupKey = null)
    {
        // The database file lives in the data folder under a fixed name, one per data folder.
        _dbPath = Path.Combine(dataFolder, "serveur-essai.json");
        Port = port;
        _log = log;
        _setupKey = setupKey;
        // Loaded once here; a missing or unparsable file gives an empty database, and the next
        // Save overwrites it.
        _db = LoadDb(_dbPath);
    }

    public int Port { get; }
    /// <summary>
    /// Base address of the server; IsMine and the start log message use the same port.
    /// </summary>
    public string Url => $"http://localhost:{Port}";
    /// <summary>
    /// False before Start, after Stop, or if the listener failed to start.
    /// </summary>
    public bool Running => _listener is { IsListening: true };

    public bool IsMine(string? url) =>
        url is not null && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsLoopback && u.Port == Port;

    /// <summary>
    /// Does nothing and returns true if the server is already listening. Returns false when the
    /// listener cannot start, which the log message puts down to another running copy.
    /// </summary>
    public bool Start()
    {
        lock (_lock)
        {
            if (Running) return true;
            var listener = new HttpListener();
            // Listens only on the localhost prefix, so the server is reachable only through that
            // host name on this machine.
            listener.Prefixes.Add($"http://localhost:{Port}/");
            try { listener.Start(); }
            catch (HttpListenerException e)
            {
                // Any HttpListenerException at start is reported with this message; the listener
                // is dropped and _listener stays as it was.
                _log("Trial server already running in another copy of the application (" + e.Message + ").");
                return false;
            }
            // Set inside the lock so two concurrent Start calls cannot both create listeners.
            _listener = listener;
        }
        // The accept loop runs on the thread pool and is not awaited; it ends on its own when the
        // listener stops.
        _ = Task.Run(AcceptLoop);
        _log("Trial server started on this PC (" + Url + ")");
        return true;
    }

    /// <summary>
    /// Stopping the listener makes the pending GetContextAsync in AcceptLoop throw, which ends the
    /// loop. Errors during the stop are ignored.
    /// </summary>
    public void Stop() { try { _listener?.Stop(); } catch { /* arrêt en cours */ } }

    // ------------------------------------------------------------------
    // Société d'essai complète : identifiants notés dans essai.json
    // ------------------------------------------------------------------

    /// <summary>Modèle de la société d'essai, embarqué dans l'application.</summary>
    public static JsonObject ExampleConfig()
    {
        // The trial company template is an embedded resource; if it is missing, this throws
        // instead of returning an empty configuration.
        using var stream = typeof(LocalServer).Assembly.GetManifestResourceStream("trial/company.json")
            ?? throw new InvalidOperationException("Demo company missing from the application.");
        // Returned as raw JSON. EnsureTrial passes it through ValidateConfig before storing it.
        return JsonNode.Parse(stream)!.AsObject();
    }

    /// <summary>Crée ou remet à jour la société d'essai et son administrateur. Appelé au démarrage, avant le serveur.</summary>
    public (string Code, string Login, string Password) EnsureTrial(string dataFolder, JsonObject exampleConfig)
    {
        // Holds the trial administrator's password in plain text. It is read back on each call and
        // rewritten only when a new password is generated.
        var file = Path.Combine(dataFolder, "essai.json");
        lock (_lock)
        {
            // Looks up the trial company and its admin by their fixed code and login; either can
            // be missing on a fresh database.
            var company = _db.Companies.FirstOrDefault(c => c.Code == TrialCompanyCode);
            var admin = company is null ? null : _db.Users.FirstOrDefault(u => u.CompanyId == company.Id && u.Login == TrialAdminLogin);
            string? pass = null;
            if (File.Exists(file))
            {
                // A malformed file leaves pass null, which forces a new password below.
                try { pass = JsonNode.Parse(File.ReadAllText(file))?["password"]?.GetValue<string>(); }
                catch (JsonException) { /* fichier illisible : on repart de zéro */ }
            }

            // The company is created only once. An existing trial company keeps its stored
            // configuration, even if the embedded template has changed.
            if (company is null)
            {
                // The trial company starts with the validated template and a 30-account license
                // limit.
                company = new LocalCompany
                {
                    Id = _db.NextCompanyId++,
                    Code = TrialCompanyCode,
                    Name = "Trial Company",
                    Config = ValidateConfig(exampleConfig),
                    MaxPilots = 30,
                    CreatedAt = Now(),
                };
                _db.Companies.Add(company);
            }

            // A new password is generated when the admin is missing, the password file is missing
            // or unreadable, the admin has no hash (for example after an invite reset), or the
            // stored password no longer matches the hash. Otherwise the existing password is kept
            // and returned.
            if (admin is null || pass is null || admin.PassHash is null
                || admin.PassHash != Sha256(admin.PassSalt + ServerClient.ClientKey(TrialCompanyCode, TrialAdminLogin, pass)))
            {
                // 12 random bytes give a 24-character uppercase hex password.
                pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                if (admin is null)
                {
                    // The trial admin is created active, with a sample profile: hub, next hub, the
                    // flights needed for it, and qualifications.
                    admin = new LocalUser
                    {
                        Id = _db.NextUserId++,
                        CompanyId = company.Id,
                        Login = TrialAdminLogin,
                        Name = "Administrator (trial)",
                        Role = "admin",
                        Profile = new JsonObject { ["rank"] = "Captain", ["hub"] = "LSGG", ["hubSince"] = Now()[..10], ["nextHub"] = "LSZH", ["nextHubFlightsRequired"] = 5,
                            ["nextHubRequirements"] = new JsonArray("Check flight with an instructor"), ["qualifications"] = new JsonArray("A320", "ATR 72", "H145") },
                        CreatedAt = Now(),
                    };
                    _db.Users.Add(admin);
                }
                // A fresh salt on every regeneration. The hash uses the same salt-plus-client-key
                // formula that Login compares against the key the client sends.
                admin.PassSalt = RandomHex(16);
                admin.PassHash = Sha256(admin.PassSalt + ServerClient.ClientKey(TrialCompanyCode, TrialAdminLogin, pass));
                // Regenerating the password also reactivates the account and clears any lock, so
                // the trial credentials always work afterwards.
                admin.Status = "active";
                admin.FailedLogins = 0;
                admin.LockedUntil = null;
                // The new password is written to the file before Save.
                File.WriteAllText(file, new JsonObject { ["password"] = pass }.ToJsonString());
            }
            // Saves even when nothing changed, which also creates the database file on first run.
            Save();
            return (TrialCompanyCode, TrialAdminLogin, pass);
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers can write "throw Fail(...)" and
    /// also use it on the right side of "??".
    /// </summary>
    private static HttpError Fail(int status, string message) => new(status, message);

    /// <summary>
    /// Carries the HTTP status next to the message. HandleAsync sends the message to the client as
    /// {"error": message}.
    /// </summary>
    private sealed class HttpError : Exception
    {
        public HttpError(int status, string message) : base(message) => Status = status;
        public int Status { get; }
    }

    /// <summary>
    /// Each request gets its own task so accepting continues while one is handled. The routing
    /// itself is still serialized by _lock in HandleAsync.
    /// </summary>
    private async Task AcceptLoop()
    {
        while (_listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; /* listener arrêté */ }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    /// <summary>
    /// Always answers with a JSON body, whether the handler succeeds or throws.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx)
    {
        int status;
        JsonNode body;
        try
        {
            // The body is read as UTF-8 before the lock is taken, whatever the request's content
            // type; a request without a body gives an empty string.
            var text = ctx.Request.HasEntityBody
                ? await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync()
                : "";
            // Route runs entirely under the lock, so a handler's checks, changes and Save act as
            // one step against other requests.
            lock (_lock) (status, body) = Route(ctx.Request, text);
        }
        catch (HttpError e)
        {
            // Expected failures such as bad input, missing rights or an unknown route keep their
            // status and message.
            status = e.Status;
            body = new JsonObject { ["error"] = e.Message };
        }
        catch (Exception e)
        {
            // Any other exception is logged in full, but the client only sees a generic 500
            // message.
            _log($"Trial server: error {e}");
            status = 500;
            body = new JsonObject { ["error"] = "Internal server error." };
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // Responses are marked not to be cached, since most of them carry account or session
            // data.
            ctx.Response.Headers["Cache-Control"] = "no-store";
            // Les données publiques sont lisibles depuis un site web hébergé ailleurs (CORS ouvert).
            if (ctx.Request.Url!.AbsolutePath.StartsWith("/public/")) ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Close ends the response; if the client disconnected earlier, the write or close
            // throws and is ignored below.
            ctx.Response.Close();
        }
        catch { /* client parti avant la fin */ }
    }

    // ------------------------------------------------------------------
    // Routes
    // ------------------------------------------------------------------

    private (int Status, JsonNode Body) Route(HttpListenerRequest req, string body)
    {
        // Trailing slashes are ignored, so "/v1/me/" routes like "/v1/me"; "/" trims to empty and
        // is restored just below.
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        if (path.Length == 0) path = "/";
        var method = req.HttpMethod;

        if (path == "/" && method == "GET")
            return (200, new JsonObject { ["service"] = "PelroLin Crew", ["version"] = "0.2.0-trial" });

        // The public feed is matched before authentication and uses a "key" query parameter
        // instead of a session. A missing key is compared as an empty string.
        if (Regex.Match(path, "^/public/v1/([A-Za-z0-9]{2,8})$") is { Success: true } pub && method == "GET")
            return PublicData(pub.Groups[1].Value, req.QueryString["key"] ?? "");

        // Open without a session. It reports only whether a setup key is configured, never its
        // value, along with record counts.
        if (path == "/v1/health" && method == "GET")
            return (200, new JsonObject
            {
                ["service"] = "PelroLin Crew (trial)",
                ["database"] = "ok",
                ["setupKey"] = _setupKey is not null,
                ["companies"] = _db.Companies.Count,
                ["users"] = _db.Users.Count,
                ["pireps"] = _db.Pireps.Count,
                ["airports"] = AirportDb.Count,
            });

        // Company setup allows a larger body than the default 64,000 characters because it carries
        // a full configuration.
        if (path == "/v1/setup/company" && method == "POST")
            return SetupCompany(req, Body(body, 204_000));

        if (path == "/v1/setup/admin-invite" && method == "POST")
            return SetupAdminInvite(req, Body(body));

        // Sign-in and activation are the last routes reachable without a session.
        if (path == "/v1/auth/login" && method == "POST") return Login(Body(body));
        if (path == "/v1/auth/activate" && method == "POST") return Activate(Body(body));

        // Every route below requires a valid session. Authenticate throws before any further
        // matching, so an unknown path without a token gets 401, not 404.
        var me = Authenticate(req);
        if (path == "/v1/auth/logout" && method == "POST")
        {
            // The token is already known to be valid from Authenticate; only the session with this
            // token's hash is removed, and the user's other sessions stay open.
            var token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
            _db.Sessions.RemoveAll(s => s.TokenHash == Sha256(token));
            Save();
            return (200, new JsonObject { ["ok"] = true });
        }
        if (path == "/v1/me" && method == "GET") return (200, MeView(me));
        if (path == "/v1/company" && method == "GET") return (200, CompanyView(me));

        if (path == "/v1/company/config" && method == "PUT")
        {
            // Only admins or staff with the "operations" permission may replace the configuration.
            RequirePerm(me, "operations");
            var input = Body(body, MaxConfigJson);
            // If the request omits publicSite, the stored one is kept. Without this,
            // ValidateConfig would turn the public site off and clear its key.
            if (!input.ContainsKey("publicSite")) input["publicSite"] = CompanyOf(me).Config["publicSite"]?.DeepClone();
            var config = ValidateConfig(input);
            // After normalization, every scheduled place and fleet base must be a company place or
            // a code the airport database knows.
            CheckConfigPlaces(config);
            // The whole configuration is replaced; nothing from the previous one is merged except
            // publicSite above.
            CompanyOf(me).Config = config;
            Save();
            return (200, CompanyView(me));
        }

        if (path == "/v1/profile" && method == "GET") return (200, Profile(me));
        // Without a scope parameter the caller gets their own pireps.
        if (path == "/v1/pireps" && method == "GET") return (200, ListPireps(me, req.QueryString["scope"] ?? "mine"));
        // The larger body limit leaves room for the base64 flight track next to the pirep itself.
        if (path == "/v1/pireps" && method == "POST") return SubmitPirep(me, Body(body, 2_500_000));
        if (path == "/v1/activity" && method == "GET") return (200, Activity(me));
        // Users without the "pireps" permission get 0 instead of an error.
        if (path == "/v1/pireps/count" && method == "GET")
            return (200, new JsonObject
            {
                ["count"] = Can(me, "pireps") ? _db.Pireps.Count(p => p.CompanyId == me.CompanyId && p.Status == "Pending") : 0,
            });

        // Pirep ids are 32 lowercase hex characters. The flight track is included unless the query
        // has trace=0.
        if (Regex.Match(path, "^/v1/pireps/([0-9a-f]{32})$") is { Success: true } one && method == "GET")
            return (200, GetPirep(me, one.Groups[1].Value, req.QueryString["trace"] != "0"));
        if (Regex.Match(path, "^/v1/pireps/([0-9a-f]{32})/review$") is { Success: true } rev && method == "POST")
            return (200, Review(me, rev.Groups[1].Value, Body(body)));

        if (path == "/v1/pilots" && method == "GET") return (200, ListPilots(me));
        if (path == "/v1/pilots" && method == "POST") return CreatePilot(me, Body(body));
        // Pilot ids are the numeric user ids from the database, not logins.
        if (Regex.Match(path, "^/v1/pilots/(\\d+)$") is { Success: true } pp && method == "PATCH")
            return (200, UpdatePilot(me, int.Parse(pp.Groups[1].Value), Body(body)));
        if (Regex.Match(path, "^/v1/pilots/(\\d+)/invite$") is { Success: true } pi && method == "POST")
            return (200, ResetInvite(me, int.Parse(pi.Groups[1].Value)));

        // Reached only by authenticated requests whose path and method match no route.
        throw Fail(404, "Unknown endpoint.");
    }

    /// <summary>
    /// Checks the size in characters before parsing. Empty or whitespace-only text gives an empty
    /// object, and any JSON that is not an object (array, number, literal null) gives 400.
    /// </summary>
    private static JsonObject Body(string text, int max = 64_000)
    {
        if (text.Length > max) throw Fail(413, "Request too large.");
        if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
        // The 400 thrown inside the try is an HttpError, not a JsonException, so it passes through
        // the catch unchanged.
        try { return JsonNode.Parse(text) as JsonObject ?? throw Fail(400, "Invalid request (JSON)."); }
        catch (JsonException) { throw Fail(400, "Invalid request (JSON)."); }
    }

    /// <summary>
    /// Timestamps are fixed-width UTC ISO strings with milliseconds and a Z. Because of this,
    /// comparing them as ordinal strings orders them in time, which the expiry checks and date
    /// sorts rely on.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Same format as Now, shifted by the given number of minutes, which can include fractions.
    /// </summary>
    private static string AddMinutes(double min) => DateTime.UtcNow.AddMinutes(min).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Trimmed and upper-cased text of any node; null becomes "", and a number node gives its JSON
    /// text.
    /// </summary>
    private static string Upper(JsonNode? v) => (v?.ToString() ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Trims, truncates to max characters, and returns null when nothing is left, so callers can
    /// fall back with "??". For example "  Bob  " gives "Bob" and "   " gives null.
    /// </summary>
    private static string? Text(JsonNode? v, int max = 200)
    {
        if (v is null) return null;
        var s = v.ToString().Trim();
        if (s.Length > max) s = s[..max];
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Only finite JSON numbers count, parsed from text or set in memory (an int too); a number
    /// sent as a string gives null.
    /// </summary>
    private static double? Num(JsonNode? v) =>
        v is JsonValue jv && (jv.TryGetValue<double>(out var d) || jv.GetValueKind() == JsonValueKind.Number
            && double.TryParse(jv.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture, out d)) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 text, always 64 characters.
    /// </summary>
    private static string Sha256(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    /// <summary>
    /// Gives twice as many hex characters as bytes; the 16-byte salts are 32 characters.
    /// </summary>
    private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    /// <summary>
    /// 32 random bytes become 44 base64 characters; dropping the single '=' pad leaves 43, and '+'
    /// and '/' are swapped for URL-safe characters.
    /// </summary>
    private static string RandomToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Returns a code of the form XXXXX-XXXXX, 11 characters in all; only its SHA-256 is stored, so
    /// the code can be shown only once.
    /// </summary>
    private static string InviteCode()
    {
        // 31 characters, without I, L, O, 0 and 1.
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var s = new string(RandomNumberGenerator.GetBytes(10).Select(b => alphabet[b % alphabet.Length]).ToArray());
        return $"{s[..5]}-{s[5..]}";
    }

    /// <summary>
    /// Fixed-time comparison of the UTF-8 bytes. FixedTimeEquals returns false at once when the
    /// lengths differ.
    /// </summary>
    private static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    private static bool IsAdmin(LocalUser u) => u.Role == "admin";
    /// <summary>
    /// Admins pass every check; staff pass only for permissions in their own list; pilots never
    /// pass.
    /// </summary>
    private static bool Can(LocalUser u, string p) => u.Role == "admin" || (u.Role == "staff" && u.Permissions.Contains(p));
    private static void RequirePerm(LocalUser u, string p) { if (!Can(u, p)) throw Fail(403, "Access restricted to authorized staff."); }

    /// <summary>
    /// First throws if the company record is missing, which HandleAsync turns into a 500.
    /// </summary>
    private LocalCompany CompanyOf(LocalUser u) => _db.Companies.First(c => c.Id == u.CompanyId);

    // ------------------------------------------------------------------
    // Vues
    // ------------------------------------------------------------------

    private JsonObject MeView(LocalUser u)
    {
        var c = CompanyOf(u);
        // Admins are shown all three permissions, staff their own list, and pilots an empty list,
        // whatever their stored list holds.
        var perms = u.Role == "admin" ? (IEnumerable<string>)Permissions : u.Role == "staff" ? u.Permissions : Array.Empty<string>();
        return new JsonObject
        {
            ["id"] = u.Id,
            ["login"] = u.Login,
            ["name"] = u.Name,
            ["role"] = u.Role,
            ["permissions"] = new JsonArray(perms.Select(p => (JsonNode?)p).ToArray()),
            ["profile"] = u.Profile.DeepClone(),
            ["memberSince"] = u.CreatedAt,
            ["company"] = new JsonObject { ["code"] = c.Code, ["name"] = c.Name },
        };
    }

    private JsonObject CompanyView(LocalUser u)
    {
        var c = CompanyOf(u);
        // A deep copy, so adding code and name here never changes the stored configuration; these
        // two keys overwrite any of the same name in it.
        var obj = (JsonObject)c.Config.DeepClone();
        obj["code"] = c.Code;
        obj["name"] = c.Name;
        return obj;
    }

    /// <summary>« Prénom Nom » → « Prénom N. » : un public ne voit jamais les noms de famille.</summary>
    internal static string PublicName(string name)
    {
        // "Jean Pierre Dupont" gives "Jean D." and "Jean" stays "Jean"; middle names are dropped,
        // and empty or null gives "".
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "" : parts.Length == 1 ? parts[0] : $"{parts[0]} {char.ToUpperInvariant(parts[^1][0])}.";
    }

    private (int Status, JsonNode Body) PublicData(string code, string key)
    {
        // The same 404 body covers an unknown company, a missing public-site object, "enabled" not
        // being JSON true, and a wrong key. The key is compared with Same.
        if (_db.Companies.FirstOrDefault(c => c.Code == code.ToUpperInvariant()) is not { } company || company.Config["publicSite"] is not JsonObject ps
            || ps["enabled"] is not { } en || en.GetValueKind() != System.Text.Json.JsonValueKind.True
            || !Same(key, ps["key"]?.ToString() ?? ""))
            return (404, new JsonObject { ["error"] = "Public data is not enabled for this company, or the key is incorrect." });

        // Affichages activables — toutes les valeurs calculées dans le cadre des constantes de la société.
        bool On(string k) => ps[k] is { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
        // Each section below is added only when its flag in publicSite is JSON true, so a disabled
        // section is missing from the body rather than empty.
        var body = new JsonObject { ["company"] = new JsonObject { ["code"] = company.Code, ["name"] = company.Name }, ["generatedAt"] = Now() };
        // Only accepted pireps are ever published.
        var accepted = _db.Pireps.Where(p => p.CompanyId == company.Id && p.Status == "Accepted").ToList();
        var config = company.Config;
        JsonObject? Point(string? c)
        {
            // A company place wins over the airport database for the same code; unknown codes give
            // null.
            if (c is null) return null;
            if ((config["places"] as JsonObject)?[c] is JsonObject place) return place;
            return AirportDb.Find(c) is { } t ? new JsonObject { ["name"] = t.Name, ["latitude"] = t.Latitude, ["longitude"] = t.Longitude } : null;
        }
        // The 25 newest accepted flights by flight date, shared by the flights and map sections.
        var recent = accepted.OrderByDescending(p => p.FlightDate, StringComparer.Ordinal).Take(25).ToList();
        if (On("flights")) body["flights"] = new JsonArray(recent.Select(p => (JsonNode)new JsonObject
        {
            // The last stored landing rate is reported as the flight's landing. Pilots appear only
            // with their shortened name and login.
            ["code"] = p.FlightNumber ?? "—",
            ["departure"] = p.Departure, ["via"] = p.Via, ["arrival"] = p.Arrival,
            ["landingZones"] = new JsonArray(p.LandingZones.Select(z => (JsonNode)z).ToArray()),
            ["departureName"] = Point(p.Departure)?["name"]?.DeepClone(),
            ["arrivalName"] = Point(p.Arrival)?["name"]?.DeepClone(),
            ["viaName"] = Point(p.Via)?["name"]?.DeepClone(),
            ["aircraft"] = p.Aircraft, ["category"] = p.Category,
            ["charter"] = p.Charter, ["date"] = p.FlightDate,
            ["flightTimeMinutes"] = Math.Round(p.FlightMinutes),
            ["distanceNm"] = p.DistanceNm is { } d ? Math.Round(d) : null,
            ["landingFpm"] = p.Landings.Count > 0 ? p.Landings[^1] : null,
            ["pilotName"] = PublicName(_db.Users.First(u => u.Id == p.UserId).Name),
            ["pilotId"] = _db.Users.First(u => u.Id == p.UserId).Login,
        }).ToArray());
        // Each route is reduced to [latitude, longitude] pairs for departure, stopover and
        // arrival, leaving out any place that cannot be resolved.
        if (On("map")) body["map"] = new JsonArray(recent.Select<LocalPirep, JsonNode>(p => new JsonObject
        {
            ["code"] = p.FlightNumber, ["category"] = p.Category,
            ["points"] = new JsonArray(new[] { Point(p.Departure), Point(p.Via), Point(p.Arrival) }
                .Where(x => x is not null)!.Select(x => (JsonNode)new JsonArray(Num(x!["latitude"]), Num(x!["longitude"]))).ToArray()),
            ["departure"] = p.Departure, ["arrival"] = p.Arrival, ["date"] = p.FlightDate,
        }).ToArray());
        // Active pilots of the company, ordered by total accepted flight minutes, highest first.
        if (On("pilots")) body["pilots"] = new JsonArray(_db.Users.Where(u => u.CompanyId == company.Id && u.Status == "active")
            .Select(u =>
            {
                var mine = accepted.Where(p => p.UserId == u.Id).ToList();
                return (Minutes: mine.Sum(p => p.FlightMinutes), Node: (JsonNode)new JsonObject
                {
                    ["pilotId"] = u.Login, ["name"] = PublicName(u.Name), ["rank"] = u.Profile["rank"]?.DeepClone(), ["hub"] = u.Profile["hub"]?.DeepClone(),
                    ["flights"] = mine.Count,
                    ["hoursMinutes"] = Math.Round(mine.Sum(p => p.FlightMinutes)),
                    ["lastFlight"] = mine.Count > 0 ? mine.Max(p => p.FlightDate) : null,
                });
            })
            .OrderByDescending(x => x.Minutes).Select(x => x.Node)
            .ToArray());
        if (On("stats"))
        {
            // Average touchdown is the sum of all stored landing rates divided by their count. For
            // example, two flights with landings of -300 and -500 give -400.
            var landingCount = accepted.Sum(p => p.LandingCount);
            // A timestamp 30 days back in the same format as FlightDate, so the count below can
            // compare them as strings.
            var since = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            body["stats"] = new JsonObject
            {
                ["pilots"] = _db.Users.Count(u => u.CompanyId == company.Id && u.Status == "active"),
                ["flights"] = accepted.Count,
                ["hoursMinutes"] = Math.Round(accepted.Sum(p => p.FlightMinutes)),
                ["distanceNm"] = Math.Round(accepted.Sum(p => p.DistanceNm ?? 0)),
                ["flightsLast30Days"] = accepted.Count(p => string.CompareOrdinal(p.FlightDate, since) >= 0),
                ["helicopterFlights"] = accepted.Count(p => p.Category == "Helicopter"),
                ["averageTouchdownFpm"] = landingCount > 0 ? Math.Round(accepted.Sum(p => p.LandingSum) / landingCount) : null,
                ["fleet"] = (config["fleet"] as JsonArray ?? new JsonArray()).Sum(f => (f?["registrations"] as JsonArray)?.Count ?? 0),
                ["topAircraft"] = new JsonArray(accepted.Where(p => p.Aircraft is not null).GroupBy(p => p.Aircraft!)
                    .OrderByDescending(g => g.Count()).Take(3)
                    .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["flights"] = g.Count() }).ToArray()),
            };
        }
        return (200, body);
    }

    // ------------------------------------------------------------------
    // Installation d'une société (clé d'installation)
    // ------------------------------------------------------------------

    private (int Status, JsonNode Body) SetupAdminInvite(HttpListenerRequest req, JsonObject b)
    {
        // Needs a configured setup key, sent in the X-Setup-Key header and compared with Same.
        if (string.IsNullOrEmpty(_setupKey) || !Same(req.Headers["X-Setup-Key"] ?? "", _setupKey))
            throw Fail(403, "Invalid setup key.");
        // The company code is upper-cased before lookup, so "demo" finds "DEMO".
        var company = _db.Companies.FirstOrDefault(c => c.Code == Upper(b["code"]))
            ?? throw Fail(404, "Company not found.");
        var login = Upper(b["adminLogin"]);
        if (!Regex.IsMatch(login, "^[A-Z0-9_-]{2,16}$")) throw Fail(400, "Invalid administrator ID.");

        // Creates the admin if the login is new. An existing user with that login is turned into
        // an invited admin instead, losing their password, lock state and open sessions.
        var code = InviteCode();
        var u = _db.Users.FirstOrDefault(x => x.CompanyId == company.Id && x.Login == login);
        if (u is null)
        {
            u = new LocalUser
            {
                Id = _db.NextUserId++,
                CompanyId = company.Id,
                Login = login,
                Name = Text(b["adminName"], 80) ?? login,
                Profile = new JsonObject { ["rank"] = "Administrator" },
                CreatedAt = Now(),
            };
            _db.Users.Add(u);
        }
        u.Role = "admin";
        u.Permissions = new List<string>();
        u.Status = "invited";
        u.PassSalt = null;
        u.PassHash = null;
        u.FailedLogins = 0;
        u.LockedUntil = null;
        // Only the invite code's hash is stored; the plain code leaves the server only in this
        // response.
        u.InviteHash = Sha256(code);
        u.InviteExpires = AddMinutes(InviteDays * 24 * 60.0);
        // Every session of this user ends at once.
        _db.Sessions.RemoveAll(s => s.UserId == u.Id);
        Save();
        return (200, new JsonObject
        {
            ["company"] = new JsonObject { ["code"] = company.Code, ["name"] = company.Name },
            ["admin"] = new JsonObject { ["login"] = login, ["inviteCode"] = code },
        });
    }

    /// <summary>
    /// Creates a company and its first admin in the invited state, returning the one-time invite
    /// code.
    /// </summary>
    private (int Status, JsonNode Body) SetupCompany(HttpListenerRequest req, JsonObject b)
    {
        if (string.IsNullOrEmpty(_setupKey) || !Same(req.Headers["X-Setup-Key"] ?? "", _setupKey))
            throw Fail(403, "Invalid setup key.");
        var code = Upper(b["code"]);
        // Company codes are 2 to 8 letters or digits after upper-casing, the same form the public
        // route accepts.
        if (!Regex.IsMatch(code, "^[A-Z0-9]{2,8}$")) throw Fail(400, "Company code: 2 to 8 letters or digits.");
        var name = Text(b["name"], 80) ?? throw Fail(400, "Missing company name.");
        var login = Upper(b["adminLogin"]);
        if (!Regex.IsMatch(login, "^[A-Z0-9_-]{2,16}$")) throw Fail(400, "Invalid administrator ID.");
        var displayName = Text(b["adminName"], 80) ?? login;
        // Without a "config" object the company starts with empty places, fleet, schedule and
        // charter rules.
        var config = ValidateConfig(b["config"] as JsonObject ?? EmptyConfig());
        CheckConfigPlaces(config);
        // Takes a positive integer, or falls back to 30 for anything else, including a number sent
        // as a string.
        var maxPilots = b["maxPilots"] is JsonValue mp && mp.TryGetValue<int>(out var mpi) && mpi > 0 ? mpi : 30;
        // The duplicate check runs after all validation, so an invalid request for an existing
        // code gets 400, not 409.
        if (_db.Companies.Any(c => c.Code == code)) throw Fail(409, "This company code already exists.");

        var company = new LocalCompany { Id = _db.NextCompanyId++, Code = code, Name = name, Config = config, MaxPilots = maxPilots, CreatedAt = Now() };
        _db.Companies.Add(company);
        var inviteCode = InviteCode();
        // The first admin has no password until activation with the invite code.
        _db.Users.Add(new LocalUser
        {
            Id = _db.NextUserId++,
            CompanyId = company.Id,
            Login = login,
            Name = displayName,
            Role = "admin",
            Profile = new JsonObject { ["rank"] = "Administrator" },
            Status = "invited",
            InviteHash = Sha256(inviteCode),
            InviteExpires = AddMinutes(InviteDays * 24 * 60.0),
            CreatedAt = Now(),
        });
        Save();
        // 201 with the invite code; only its hash is kept.
        return (201, new JsonObject
        {
            ["company"] = new JsonObject { ["code"] = code, ["name"] = name, ["maxPilots"] = maxPilots },
            ["admin"] = new JsonObject { ["login"] = login, ["inviteCode"] = inviteCode },
        });
    }

    /// <summary>
    /// The smallest configuration ValidateConfig accepts; it gets back these four lists plus a
    /// disabled public site.
    /// </summary>
    private static JsonObject EmptyConfig() => new()
    {
        ["places"] = new JsonObject(), ["fleet"] = new JsonArray(), ["schedule"] = new JsonArray(), ["charterRules"] = new JsonArray(),
    };

    /// <summary>Valide et normalise un programme : codes de lieux et d'avions en majuscules, vitesses utiles.</summary>
    public static JsonObject ValidateConfig(JsonObject c)
    {
        // Builds a new configuration from scratch; any top-level key other than the five written
        // at the end is dropped.
        var places = new JsonObject();
        // places may be absent or JSON null; any other non-object value is rejected.
        if (c["places"] is not (null or JsonObject)) throw Fail(400, "\"places\" must be an object { CODE: {...} }.");
        foreach (var (k, v) in c["places"] as JsonObject ?? new JsonObject())
        {
            // Keys are trimmed and upper-cased, so "lsgg " becomes "LSGG". If two keys differ only
            // in case, the later one replaces the earlier.
            var code = k.Trim().ToUpperInvariant();
            if (!PlaceCode.IsMatch(code)) throw Fail(400, "Invalid place code: " + k);
            var lat = Num(v?["latitude"]);
            var lon = Num(v?["longitude"]);
            // Coordinates must be real JSON numbers (Num rejects numbers sent as strings), with
            // |latitude| ≤ 90 and |longitude| ≤ 180.
            if (lat is null || lon is null || Math.Abs(lat.Value) > 90 || Math.Abs(lon.Value) > 180) throw Fail(400, "Invalid coordinates for " + code + ".");
            // Only name, latitude and longitude are kept; a missing name falls back to the code.
            places[code] = new JsonObject { ["name"] = Text(v?["name"], 80) ?? code, ["latitude"] = lat, ["longitude"] = lon };
        }

        var fleet = new JsonArray();
        if (c["fleet"] is not (null or JsonArray)) throw Fail(400, "\"fleet\" must be a list.");
        // Aircraft names already accepted. The schedule loop below checks against it, so the fleet
        // must be validated first.
        var known = new HashSet<string>();
        foreach (var f in c["fleet"] as JsonArray ?? new JsonArray())
        {
            var name = Text(f?["name"], 60) ?? throw Fail(400, "A fleet aircraft has no name.");
            var category = f?["category"]?.ToString();
            if (category != "Airplane" && category != "Helicopter") throw Fail(400, "Invalid category for " + name + " (Airplane or Helicopter).");
            // Registrations are upper-cased and empty ones dropped; at least one must remain.
            var regs = (f?["registrations"] as JsonArray ?? new JsonArray()).Select(r => Upper(r)).Where(r => r.Length > 0).ToList();
            if (regs.Count == 0) throw Fail(400, "No registration for " + name + ".");
            // Names must be unique as exact, case-sensitive strings.
            if (!known.Add(name)) throw Fail(400, "Two aircraft types have the same name.");
            var icao = Upper(f?["icao"]);
            fleet.Add(new JsonObject
            {
                ["name"] = name,
                ["icao"] = icao.Length > 4 ? icao[..4] : icao,
                ["category"] = category,
                ["registrations"] = new JsonArray(regs.Select(r => (JsonNode)r).ToArray()),
                ["base"] = Upper(f?["base"]),
            });
        }

        var schedule = new JsonArray();
        if (c["schedule"] is not (null or JsonArray)) throw Fail(400, "\"schedule\" must be a list.");
        foreach (var s in c["schedule"] as JsonArray ?? new JsonArray())
        {
            var number = Text(s?["code"], 16) ?? throw Fail(400, "A scheduled flight has no flight number.");
            var aircraft = s?["aircraft"]?.ToString();
            // The aircraft must match a fleet name exactly, including case.
            if (aircraft is null || !known.Contains(aircraft)) throw Fail(400, "Flight " + number + " uses an aircraft that is not in the fleet: " + aircraft);
            // Only the format of departure and arrival is checked here; whether the places exist
            // is checked later by CheckConfigPlaces.
            if (!PlaceCode.IsMatch(Upper(s?["departure"])) || !PlaceCode.IsMatch(Upper(s?["arrival"]))) throw Fail(400, "Flight " + number + " needs a departure and an arrival (ICAO codes).");
            schedule.Add(new JsonObject
            {
                ["code"] = number,
                ["departure"] = Upper(s?["departure"]),
                ["arrival"] = Upper(s?["arrival"]),
                ["via"] = s?["via"]?.ToString() is { Length: > 0 } v ? Upper(v) : null,
                ["aircraft"] = aircraft,
                ["durationMinutes"] = (int)Math.Max(0, Math.Round(Num(s?["durationMinutes"]) ?? 0)),
                ["type"] = Text(s?["type"], 30) ?? "Line",
                ["fuelKg"] = (int)Math.Max(0, Math.Round(Num(s?["fuelKg"]) ?? 0)),
                ["loadLabel"] = Text(s?["loadLabel"], 30) ?? "Passengers",
                ["load"] = Text(s?["load"], 20) ?? "",
                ["briefing"] = Text(s?["briefing"], 1000) ?? "",
            });
        }

        // Unlike places, fleet and schedule, a non-list charterRules value is ignored instead of
        // rejected. At most 20 non-empty rules of up to 200 characters are kept.
        var rules = new JsonArray();
        foreach (var r in (c["charterRules"] as JsonArray ?? new JsonArray()).Select(r => Text(r, 200)).Where(r => r is not null).Take(20))
            rules.Add(r);

        // Site web public de la société (données produites sur ce PC, voir /public/v1/{CODE}).
        var ps = c["publicSite"] as JsonObject ?? new JsonObject();
        // Only a JSON true enables the site; "true" as a string does not.
        var enabled = ps["enabled"] is { } pe && pe.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var key = ps["key"]?.ToString() ?? "";
        // An enabled site needs a key of 20 to 40 lowercase letters or digits; for a disabled
        // site, an invalid key is silently replaced by "".
        if (enabled && !Regex.IsMatch(key, "^[a-z0-9]{20,40}$")) throw Fail(400, "Website: invalid public key (generate a new one).");
        var publicSite = new JsonObject
        {
            ["enabled"] = enabled,
            ["key"] = Regex.IsMatch(key, "^[a-z0-9]{20,40}$") ? key : "",
            ["flights"] = Flag("flights"), ["pilots"] = Flag("pilots"), ["stats"] = Flag("stats"), ["map"] = Flag("map"),
        };
        // Display flags default to on: only an explicit JSON false turns one off.
        bool Flag(string k) => ps[k] is not { } v || v.GetValueKind() != System.Text.Json.JsonValueKind.False;

        return new JsonObject { ["places"] = places, ["fleet"] = fleet, ["schedule"] = schedule, ["charterRules"] = rules, ["publicSite"] = publicSite };
    }

    /// <summary>Vérifie qu'un programme ne cite que des lieux connus (lieux de la société ou base d'aéroports).</summary>
    private static void CheckConfigPlaces(JsonObject config)
    {
        // Collects the departure, arrival and via of each scheduled flight and the base of each
        // aircraft. Missing values arrive as null or empty and are skipped by UnknownPlaces.
        var codes = new List<string?>();
        foreach (var f in config["schedule"] as JsonArray ?? new JsonArray())
        {
            codes.Add(f?["departure"]?.ToString());
            codes.Add(f?["arrival"]?.ToString());
            codes.Add(f?["via"]?.ToString());
        }
        foreach (var a in config["fleet"] as JsonArray ?? new JsonArray()) codes.Add(a?["base"]?.ToString());
        var bad = UnknownPlaces(config, codes);
        // All unknown codes are listed in one error instead of failing on the first.
        if (bad.Count > 0)
            throw Fail(400, "Unknown place: " + string.Join(", ", bad) + ". Check the ICAO code, or add this place to the company places.");
    }

    /// <summary>Ajoute à une copie du programme les codes demandés venant de la base d'aéroports (lecture seule).</summary>
    private static JsonObject WithAirports(JsonObject config, params string?[] codes)
    {
        // Works on a deep copy, so the stored configuration never gains airport entries.
        var copy = (JsonObject)config.DeepClone();
        // A configuration with no places object gets an empty one in the copy.
        var places = copy["places"] as JsonObject ?? (JsonObject)(copy["places"] = new JsonObject());
        // Empty codes are skipped and each code is looked up once. Company places are never
        // replaced, and codes unknown to the airport database are simply not added.
        foreach (var code in codes.Where(c => !string.IsNullOrEmpty(c)).Distinct())
            if (!places.ContainsKey(code!))
                if (AirportDb.Find(code!) is { } a)
                    places[code!] = new JsonObject { ["name"] = a.Name, ["latitude"] = a.Latitude, ["longitude"] = a.Longitude, ["type"] = a.Type.ToString() };
        return copy;
    }

    private static List<string> UnknownPlaces(JsonObject config, IEnumerable<string?> codes)
    {
        // Codes are upper-cased before lookup, since company place keys are stored upper-case.
        var places = config["places"] as JsonObject ?? new JsonObject();
        // Returns each unknown code once, in first-seen order.
        return codes.Where(c => !string.IsNullOrEmpty(c)).Select(c => c!.ToUpperInvariant())
            .Distinct().Where(c => !places.ContainsKey(c) && AirportDb.Find(c) is null).ToList();
    }

    private LocalUser FindUser(JsonNode? company, JsonNode? login)
    {
        // Company code and login are both compared upper-cased; the result is null when the
        // company or the user is missing.
        var c = _db.Companies.FirstOrDefault(x => x.Code == Upper(company));
        return c is null ? null! : _db.Users.FirstOrDefault(u => u.CompanyId == c.Id && u.Login == Upper(login))!;
    }

    private string OpenSession(LocalUser u)
    {
        // The raw token goes only to the client; the database keeps its SHA-256, which
        // Authenticate and logout compare against.
        var token = RandomToken();
        // Expired sessions of this user are cleared on each sign-in, while live ones stay, so
        // several devices can stay signed in.
        _db.Sessions.RemoveAll(s => s.UserId == u.Id && string.CompareOrdinal(s.ExpiresAt, Now()) < 0);
        _db.Sessions.Add(new LocalSession { TokenHash = Sha256(token), UserId = u.Id, ExpiresAt = AddMinutes(SessionDays * 24 * 60.0) });
        u.LastLogin = Now();
        // A successful session opening clears the failure count and any lock.
        u.FailedLogins = 0;
        u.LockedUntil = null;
        Save();
        return token;
    }

    private void RecordFailure(LocalUser u)
    {
        // The count keeps growing past the limit. Each failure from the tenth on sets a new lock
        // 15 minutes from now, and any failure below the limit clears the lock.
        u.FailedLogins++;
        // Since only OpenSession or an invite reset clears the count, a failure after a lock ends
        // locks the account again at once.
        u.LockedUntil = u.FailedLogins >= MaxFailedLogins ? AddMinutes(LockMinutes) : null;
        Save();
    }

    /// <summary>
    /// Compares fixed-format UTC strings, so a lock time in the past means unlocked.
    /// </summary>
    private bool Locked(LocalUser u) => u.LockedUntil is not null && string.CompareOrdinal(u.LockedUntil, Now()) > 0;

    private (int Status, JsonNode Body) Login(JsonObject b)
    {
        // A missing or badly formed key is rejected before any account lookup or failure counting.
        var clientKey = b["clientKey"]?.ToString() ?? "";
        if (!ClientKeyPattern.IsMatch(clientKey)) throw Fail(400, "Invalid sign-in request.");
        // An unknown company or login gets the same 401 message as a wrong password.
        var u = FindUser(b["company"], b["login"]) ?? throw Fail(401, "Incorrect company, pilot ID or password.");
        // The lock check comes before the password check, so a locked account cannot be probed and
        // its count does not grow while locked.
        if (Locked(u)) throw Fail(429, "Too many attempts. Account locked for a few minutes, try again later.");
        if (u.Status == "invited") throw Fail(403, "Account not activated yet: use your invite code for your first sign-in.");
        if (u.Status == "suspended") throw Fail(403, "Account suspended. Contact your company staff.");
        // The stored hash is SHA-256 of the salt followed by the client key, matching how
        // EnsureTrial and Activate build it.
        if (u.PassHash is null || !Same(Sha256(u.PassSalt + clientKey), u.PassHash))
        {
            RecordFailure(u);
            throw Fail(401, "Incorrect company, pilot ID or password.");
        }
        return (200, new JsonObject { ["token"] = OpenSession(u), ["me"] = MeView(u) });
    }

    /// <summary>
    /// Exchanges a valid invite code for a first password, given as a client key, and signs the
    /// user in.
    /// </summary>
    private (int Status, JsonNode Body) Activate(JsonObject b)
    {
        var clientKey = b["clientKey"]?.ToString() ?? "";
        if (!ClientKeyPattern.IsMatch(clientKey)) throw Fail(400, "Invalid activation request.");
        var u = FindUser(b["company"], b["login"]);
        // One error object is reused for every invite failure, so an unknown user, a suspended or
        // uninvited account, an expired code and a wrong code all look the same.
        var bad = Fail(401, "Invalid or expired invite code.");
        if (u is null || u.Status == "suspended" || u.InviteHash is null) throw bad;
        if (Locked(u)) throw Fail(429, "Too many attempts. Try again in a few minutes.");
        // Expiry is checked before the code, so an expired invite never counts as a failed
        // attempt.
        if (u.InviteExpires is null || string.CompareOrdinal(u.InviteExpires, Now()) < 0) throw bad;
        // Input is upper-cased and stripped of anything but letters and digits. For example "abcde
        // fghjk" becomes "ABCDEFGHJK" and then "ABCDE-FGHJK", the form whose hash was stored.
        var code = Regex.Replace(Upper(b["inviteCode"]), "[^A-Z0-9]", "");
        if (code.Length == 10) code = code[..5] + "-" + code[5..];
        if (!Same(Sha256(code), u.InviteHash))
        {
            RecordFailure(u);
            throw bad;
        }
        // The new password gets a fresh salt, and the invite is cleared so the code cannot be used
        // twice.
        u.PassSalt = RandomHex(16);
        u.PassHash = Sha256(u.PassSalt + clientKey);
        u.Status = "active";
        u.InviteHash = null;
        u.InviteExpires = null;
        // Any earlier sessions end before the new one opens; OpenSession then saves everything.
        _db.Sessions.RemoveAll(s => s.UserId == u.Id);
        return (200, new JsonObject { ["token"] = OpenSession(u), ["me"] = MeView(u) });
    }

    private LocalUser Authenticate(HttpListenerRequest req)
    {
        var h = req.Headers["Authorization"] ?? "";
        // Only the exact "Bearer " prefix, with that case, is accepted; anything else counts as no
        // token.
        var token = h.StartsWith("Bearer ") ? h[7..].Trim() : "";
        if (token.Length == 0) throw Fail(401, "Sign-in required.");
        var hash = Sha256(token);
        var session = _db.Sessions.FirstOrDefault(s => s.TokenHash == hash);
        // An expired session is refused but left in the database; OpenSession clears it at this
        // user's next sign-in.
        if (session is null || string.CompareOrdinal(session.ExpiresAt, Now()) < 0) throw Fail(401, "Session expired, please sign in again.");
        var u = _db.Users.First(x => x.Id == session.UserId);
        // Any status other than active, including invited, is refused with the suspended message.
        if (u.Status != "active") throw Fail(403, "Account suspended. Contact your company staff.");
        return u;
    }

    // ------------------------------------------------------------------
    // Pireps
    // ------------------------------------------------------------------

    private JsonObject Summary(LocalPirep p)
    {
        // The author must exist; a reviewer who is gone only leaves reviewedBy null.
        var author = _db.Users.First(u => u.Id == p.UserId);
        var reviewer = p.ReviewedBy is { } r ? _db.Users.FirstOrDefault(u => u.Id == r) : null;
        return new JsonObject
        {
            ["id"] = p.Id,
            ["code"] = p.FlightNumber ?? "—",
            ["departure"] = p.Departure,
            ["arrival"] = p.Arrival,
            ["via"] = p.Via,
            ["landingZones"] = new JsonArray(p.LandingZones.Select(z => (JsonNode)z).ToArray()),
            ["aircraft"] = p.Aircraft,
            ["registration"] = p.Registration,
            ["category"] = p.Category,
            ["charter"] = p.Charter,
            ["complete"] = p.Complete,
            ["date"] = p.FlightDate,
            ["flightTimeMinutes"] = p.FlightMinutes,
            ["blockTimeMinutes"] = p.BlockMinutes,
            ["fuelUsedKg"] = p.FuelKg,
            ["distanceNm"] = p.DistanceNm,
            ["landings"] = new JsonArray(p.Landings.Select(l => (JsonNode)l).ToArray()),
            ["confidence"] = p.Confidence,
            ["critical"] = p.Critical,
            ["warnings"] = p.Warnings,
            ["checks"] = p.Checks.DeepClone(),
            ["status"] = p.Status,
            ["pilotComment"] = p.PilotComment,
            ["staffComment"] = p.StaffComment,
            ["reviewedBy"] = reviewer?.Name,
            ["reviewedAt"] = p.ReviewedAt,
            ["submittedAt"] = p.SubmittedAt,
            ["pilotId"] = author.Login,
            ["pilotName"] = author.Name,
        };
    }

    private JsonArray ListPireps(LocalUser me, string scope)
    {
        // Every scope is limited to the caller's company.
        IEnumerable<LocalPirep> list = _db.Pireps.Where(p => p.CompanyId == me.CompanyId);
        IOrderedEnumerable<LocalPirep> ordered;
        switch (scope)
        {
            case "mine":
                // "mine" needs no permission: the caller's own pireps, newest flight first.
                ordered = list.Where(p => p.UserId == me.Id).OrderByDescending(p => p.FlightDate, StringComparer.Ordinal);
                break;
            case "queue":
                RequirePerm(me, "pireps");
                // The review queue puts Suspicious first, then ToReview, then the rest, with the
                // oldest submission first inside each group.
                ordered = list.Where(p => p.Status == "Pending")
                              .OrderBy(p => p.Confidence switch { "Suspicious" => 0, "ToReview" => 1, _ => 2 })
                              .ThenBy(p => p.SubmittedAt, StringComparer.Ordinal);
                break;
            case "reviewed":
                RequirePerm(me, "pireps");
                // Reviewed pireps, most recently reviewed first.
                ordered = list.Where(p => p.Status is "Accepted" or "Rejected").OrderByDescending(p => p.ReviewedAt, StringComparer.Ordinal);
                break;
            default:
                throw Fail(400, "Unknown list.");
        }
        // "reviewed" returns at most 100 entries, the other scopes at most 200.
        return new JsonArray(ordered.Take(scope == "reviewed" ? 100 : 200).Select(p => Summary(p)).ToArray<JsonNode>());
    }

    private JsonObject GetPirep(LocalUser me, string id, bool withTrace = true)
    {
        var p = _db.Pireps.FirstOrDefault(x => x.Id == id && x.CompanyId == me.CompanyId);
        // Another company's pirep, or another pilot's pirep for a caller without the "pireps"
        // permission, gets the same 404 as a missing one.
        if (p is null || (p.UserId != me.Id && !Can(me, "pireps"))) throw Fail(404, "PIREP not found.");
        // Combines the summary, the raw submitted pirep (copied), and the stored base64 track or
        // null.
        return new JsonObject { ["summary"] = Summary(p), ["pirep"] = p.Data.DeepClone(), ["trace"] = withTrace ? p.Trace : null };
    }

    private (int Status, JsonNode Body) SubmitPirep(LocalUser me, JsonObject b)
    {
        if (b["pirep"] is not JsonObject p) throw Fail(400, "Missing PIREP.");
        // Dashes are removed and letters lowercased, so a GUID written "8-4-4-4-12" gives the 32
        // hex characters used as the pirep id.
        var id = (p["flightId"]?.ToString() ?? "").Replace("-", "").ToLowerInvariant();
        if (!Regex.IsMatch(id, "^[0-9a-f]{32}$")) throw Fail(400, "Invalid flight ID.");
        if (p.ToJsonString().Length > MaxPirepJson) throw Fail(413, "PIREP too large.");
        // The id is looked up across all companies. The same user resubmitting gets 200 with
        // duplicate true and nothing changes; another account gets 409.
        var existing = _db.Pireps.FirstOrDefault(x => x.Id == id);
        if (existing is not null)
        {
            if (existing.UserId != me.Id) throw Fail(409, "This flight has already been submitted by another account.");
            return (200, new JsonObject { ["id"] = id, ["duplicate"] = true });
        }

        string? trace = null;
        // The track is optional and kept as base64 text. Its decoded size is checked, and text
        // that is not base64 gives 400.
        if (b["trace"] is var tr && tr is not null && tr.ToString().Length > 0)
        {
            trace = tr.ToString();
            // The 413 thrown here is not a FormatException, so it passes through the catch below.
            try { if (Convert.FromBase64String(trace).Length > MaxTraceBytes) throw Fail(413, "Flight track too large."); }
            catch (FormatException) { throw Fail(400, "Invalid flight track."); }
        }

        // Contrôles serveur : rejoués ici depuis les données du volet, le programme
        // de l'entreprise d'abord complété par la base d'aéroports (lecture
        // seule) pour les lieux qu'il ne connaît pas.
        var via = Text(b["via"], 12);
        // Declared departure, arrival and stopover are added from the airport database, so checks
        // work for places the company never listed.
        var config = WithAirports(CompanyOf(me).Config,
                                  Upper(p["declaredDeparture"]), Upper(p["declaredArrival"]), via?.ToUpperInvariant());
        var zones = LandingZones(p);
        var stops = StopPoints(config, via, zones);
        var places = config["places"] as JsonObject ?? new JsonObject();
        var arrival = places[Upper(p["declaredArrival"])] as JsonObject;
        // Distance margin in NM: 0.5 for helicopters, 3 for airplanes; the same rule is used again
        // in ServerChecks.
        var tolerance = p["category"]?.ToString() == "Helicopter" ? 0.5 : 3.0;
        // Touchdowns at a declared LZ or the stopover are left out of the stored landing rates.
        // Touchdowns near the arrival are always kept, within 1 NM for helicopters and 3 NM for
        // airplanes.
        var landings = (p["landings"] as JsonArray ?? new JsonArray())
            .Where(l => !IsStopLanding(l, arrival, stops, tolerance, tolerance > 1 ? tolerance : 1))
            .Select(l => (int)Math.Round(Num(l?["verticalSpeedFpm"]) ?? 0)).ToList();
        var events = p["events"] as JsonArray ?? new JsonArray();
        var checks = ServerChecks(p, config, via, zones);
        // Client-side events and server checks add to the same two counters.
        var critical = events.Count(e => e?["severity"]?.ToString() == "Critical") + checks.Count(c => c?["level"]?.ToString() == "critical");
        var warnings = events.Count(e => e?["severity"]?.ToString() == "Warning") + checks.Count(c => c?["level"]?.ToString() == "warning");

        _db.Pireps.Add(new LocalPirep
        {
            Id = id,
            CompanyId = me.CompanyId,
            UserId = me.Id,
            FlightNumber = Text(p["flightNumber"], 16),
            Departure = Upper(p["declaredDeparture"]).Length > 0 ? Upper(p["declaredDeparture"]) : null,
            Arrival = Upper(p["declaredArrival"]).Length > 0 ? Upper(p["declaredArrival"]) : null,
            Via = via?.ToUpperInvariant(),
            LandingZones = zones.Select(z => z.Name).ToList(),
            Aircraft = Text(p["aircraftName"] ?? p["aircraftIcao"], 60),
            Registration = Upper(p["registration"]).Length > 0 ? Upper(p["registration"]) : null,
            Category = p["category"]?.ToString() == "Helicopter" ? "Helicopter" : "Airplane",
            Charter = p["isCharter"] is { } ch && ch.GetValueKind() == System.Text.Json.JsonValueKind.True,
            Complete = p["complete"] is { } cp && cp.GetValueKind() == System.Text.Json.JsonValueKind.True,
            FlightDate = Text(p["trackingStartUtc"], 40) ?? Now(),
            FlightMinutes = Num(p["flightTimeMinutes"]) ?? 0,
            BlockMinutes = Num(p["blockTimeMinutes"]),
            FuelKg = Num(p["fuelUsedKg"]),
            DistanceNm = Num(p["distanceNm"]),
            Landings = landings,
            LandingSum = landings.Sum(),
            LandingCount = landings.Count,
            Confidence = critical > 0 ? "Suspicious" : warnings > 0 ? "ToReview" : "Clean",
            Critical = critical,
            Warnings = warnings,
            Checks = checks,
            Status = "Pending",
            PilotComment = Text(b["comment"], 1000),
            SubmittedAt = Now(),
            Data = (JsonObject)p.DeepClone(),
            Trace = trace,
        });
        Save();
        return (201, new JsonObject { ["id"] = id, ["duplicate"] = false });
    }

    /// <summary>
    /// Turns the empty string that Upper returns for missing values into null.
    /// </summary>
    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    /// <summary>Ce qui est déclaré contre ce que l'ACARS a mesuré : le référentiel des contrôles serveur.</summary>
    private static JsonArray ServerChecks(JsonObject p, JsonObject config, string? via, List<StopPlace> zones)
    {
        // Each check is a {level, message} object with level "warning" or "critical".
        var checks = new JsonArray();
        void Add(string level, string message) => checks.Add(new JsonObject { ["level"] = level, ["message"] = message });

        var aircraftName = p["aircraftName"]?.ToString();
        var fleet = config["fleet"] as JsonArray ?? new JsonArray();
        // The aircraft is matched to the fleet by exact name. Without a match, a warning is added
        // and the registration is not checked.
        var plane = fleet.FirstOrDefault(f => f?["name"]?.ToString() == aircraftName);
        var reg = p["registration"]?.ToString();
        if (plane is null) Add("warning", "Aircraft not in the company fleet: " + (aircraftName ?? "?"));
        else if (!string.IsNullOrEmpty(reg))
        {
            var regs = plane["registrations"] as JsonArray ?? new JsonArray();
            // The declared registration is trimmed and upper-cased before comparison, matching how
            // ValidateConfig stores registrations.
            if (!regs.Any(r => (r?.ToString()) == reg.Trim().ToUpperInvariant()))
                Add("warning", $"Registration {reg} unknown for {plane["name"]}.");
        }
        // Anything but JSON true for "complete" counts as an unfinished flight.
        if (p["complete"] is not { } dr || dr.GetValueKind() != System.Text.Json.JsonValueKind.True)
            Add("warning", "Flight ended before engine shutdown.");
        // Flight time may exceed block time by up to 1 minute. For example, with a 60-minute
        // block, 61 minutes passes and 61.5 is critical.
        if (Num(p["blockTimeMinutes"]) is { } block && (Num(p["flightTimeMinutes"]) ?? 0) > block + 1)
            Add("critical", "Flight time exceeds block time.");

        var landings = p["landings"] as JsonArray ?? new JsonArray();
        var legs = (p["legs"] as JsonArray)?.Count ?? 0;
        // Uses the raw touchdown list, before the stop filtering done in SubmitPirep, so
        // touch-and-go stops still match their takeoffs.
        if (legs != landings.Count) Add("warning", $"{legs} takeoff(s) for {landings.Count} landing(s).");

        // La tolérance est la marge de l'aéronef (0,5 NM hélicoptère, 3 NM avion).
        var isHelo = p["category"]?.ToString() == "Helicopter";
        var tolerance = isHelo ? 0.5 : 3.0;
        var places = config["places"] as JsonObject ?? new JsonObject();
        var arrivalCode = Upper(p["declaredArrival"]);
        // Only runs when the arrival resolves to a place and there is at least one touchdown;
        // missing touchdown coordinates count as 0,0.
        if (places[arrivalCode] is JsonObject v && landings.Count > 0)
        {
            var touchdown = landings[landings.Count - 1];
            var dist = DistanceNm(Num(touchdown?["latitude"]) ?? 0, Num(touchdown?["longitude"]) ?? 0, Num(v["latitude"])!.Value, Num(v["longitude"])!.Value);
            if (dist > tolerance) Add("critical", $"Final touchdown {dist.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} NM from the declared arrival ({arrivalCode}).");
        }
        // Warns when no touchdown at all falls within the margin of the stopover; a stopover that
        // resolves to no place is not checked.
        if (via is not null && places[via.ToUpperInvariant()] is JsonObject sv && !landings.Any(l => DistanceNm(Num(l?["latitude"]) ?? 0, Num(l?["longitude"]) ?? 0, Num(sv["latitude"])!.Value, Num(sv["longitude"])!.Value) <= tolerance))
            Add("warning", "No landing at the planned stopover (" + via.ToUpperInvariant() + ").");
        if (zones.Count > 0 && !isHelo) Add("warning", "LZs declared for an airplane: landing zones are for helicopters only.");
        // Departure and arrival places that resolve, used to flag LZs placed right at a base.
        var bases = new[] { places[Upper(p["declaredDeparture"])] as JsonObject, places[arrivalCode] as JsonObject }.Where(x => x is not null).ToList();
        foreach (var z in zones)
        {
            // An LZ closer than 1 NM to the departure or arrival gets a warning, whatever the
            // aircraft.
            if (bases.Any(b => DistanceNm(z.Latitude, z.Longitude, Num(b!["latitude"]) ?? 0, Num(b!["longitude"]) ?? 0) < 1))
                Add("warning", "LZ \"" + z.Name + "\" is less than 1 NM from the base.");
            // Each LZ needs at least one touchdown within the aircraft's margin.
            if (!landings.Any(l => DistanceNm(Num(l?["latitude"]) ?? 0, Num(l?["longitude"]) ?? 0, z.Latitude, z.Longitude) <= tolerance))
                Add("warning", "No landing at LZ \"" + z.Name + "\".");
        }
        return checks;
    }

    /// <summary>Points de l'escale : escale du programme + LZ déclarées en vol.</summary>
    private sealed record StopPlace(string Name, double Latitude, double Longitude, bool IsLz);

    /// <summary>Jusqu'à 5 LZ déclarées, seulement celles aux coordonnées valides.</summary>
    private static List<StopPlace> LandingZones(JsonObject p)
    {
        // An empty list is returned when the pirep has no landingZones array.
        var zones = new List<StopPlace>();
        if (p["landingZones"] is not JsonArray zs) return zones;
        // The limit is applied before filtering, so invalid entries still use up slots.
        foreach (var z in zs.Take(WebServer.MaxLandingZones))
        {
            var lat = Num(z?["latitude"]);
            var lon = Num(z?["longitude"]);
            // Zones with missing or out-of-range coordinates are skipped without error. An unnamed
            // zone is named from the count of valid zones kept so far, so the second valid zone
            // becomes "LZ 2".
            if (lat is not null && lon is not null && Math.Abs(lat.Value) <= 90 && Math.Abs(lon.Value) <= 180)
                zones.Add(new StopPlace(Text(z?["name"], 40) ?? $"LZ {zones.Count + 1}", lat.Value, lon.Value, true));
        }
        return zones;
    }

    /// <summary>Arrêts prévus : LZ déclarées, plus l'escale si le programme la connaît.</summary>
    private static List<StopPlace> StopPoints(JsonObject config, string? via, List<StopPlace> zones)
    {
        // A copy, so adding the stopover does not change the caller's LZ list.
        var stops = zones.ToList();
        // The stopover counts only if the configuration (including added airports) resolves it;
        // otherwise it is not a stop for landing filtering.
        if (via is not null && (config["places"] as JsonObject)?[via.ToUpperInvariant()] is JsonObject sv)
            stops.Add(new StopPlace(via.ToUpperInvariant(), Num(sv["latitude"]) ?? 0, Num(sv["longitude"]) ?? 0, false));
        return stops;
    }

    /// <summary>Un touché à un endroit annoncé (escale ou LZ) n'est pas un atterrissage de fin de vol.</summary>
    private static bool IsStopLanding(JsonNode? l, JsonObject? arrival, List<StopPlace> stops, double tolerance, double baseRadius)
    {
        // A touchdown without usable coordinates is never treated as a stop, so it stays in the
        // landing list.
        var lat = Num(l?["latitude"]);
        var lon = Num(l?["longitude"]);
        if (lat is null || lon is null) return false;
        // Being near the arrival overrides being near a stop. For example, an airplane touchdown 2
        // NM from the arrival and 1 NM from the stopover is kept as a final landing.
        if (arrival is not null && DistanceNm(lat.Value, lon.Value, Num(arrival["latitude"]) ?? 0, Num(arrival["longitude"]) ?? 0) <= baseRadius)
            return false;
        return stops.Any(x => DistanceNm(lat.Value, lon.Value, x.Latitude, x.Longitude) <= tolerance);
    }

    /// <summary>Activité récente : pireps non rejetés et pilotes actifs. Chacun n'y voit que son entreprise.</summary>
    private JsonObject Activity(LocalUser me)
    {
        // Rejected pireps are hidden from everyone; pending and accepted ones both appear.
        var visible = _db.Pireps.Where(p => p.CompanyId == me.CompanyId && p.Status != "Rejected").ToList();
        // One compact line per pirep, shared by the recent list and each pilot's last flight.
        JsonObject Line(LocalPirep p)
        {
            var author = _db.Users.First(u => u.Id == p.UserId);
            return new JsonObject
            {
                ["id"] = p.Id, ["code"] = p.FlightNumber ?? "—", ["departure"] = p.Departure, ["via"] = p.Via,
                ["landingZones"] = new JsonArray(p.LandingZones.Select(z => (JsonNode)z).ToArray()),
                ["arrival"] = p.Arrival, ["aircraft"] = p.Aircraft, ["registration"] = p.Registration, ["category"] = p.Category, ["charter"] = p.Charter,
                ["date"] = p.FlightDate, ["flightTimeMinutes"] = p.FlightMinutes,
                ["landingFpm"] = p.Landings.Count > 0 ? p.Landings[^1] : null,
                ["status"] = p.Status, ["pilotId"] = author.Login, ["pilotName"] = author.Name,
            };
        }
        // The 10 newest visible flights by flight date.
        return new JsonObject
        {
            ["recent"] = new JsonArray(visible.OrderByDescending(p => p.FlightDate, StringComparer.Ordinal)
                .Take(10).Select(p => (JsonNode)Line(p)).ToArray()),
            ["pilots"] = new JsonArray(
                _db.Users.Where(u => u.CompanyId == me.CompanyId && u.Status == "active")
                    .Select(u =>
                    {
                        // A pilot's latest visible flight, pending or accepted.
                        var last = visible.Where(p => p.UserId == u.Id).OrderByDescending(p => p.FlightDate, StringComparer.Ordinal).FirstOrDefault();
                        // Flight count and hours use only accepted pireps, while lastFlight may be
                        // pending.
                        var accepted = _db.Pireps.Where(p => p.UserId == u.Id && p.Status == "Accepted").ToList();
                        return (Last: last, Node: (JsonNode)new JsonObject
                        {
                            ["pilotId"] = u.Login, ["pilotName"] = u.Name, ["rank"] = u.Profile["rank"]?.DeepClone(), ["hub"] = u.Profile["hub"]?.DeepClone(),
                            ["flights"] = accepted.Count, ["hoursMinutes"] = accepted.Sum(p => p.FlightMinutes),
                            ["lastFlight"] = last is null ? null : Line(last),
                        });
                    })
                    .OrderBy(x => x.Last is null).ThenByDescending(x => x.Last?.FlightDate, StringComparer.Ordinal)
                    .Select(x => x.Node).ToArray()),
        };
    }

    /// <summary>Distance orthodromique en NM.</summary>
    private static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        // Degrees to radians.
        static double R(double d) => d * Math.PI / 180.0;
        // Haversine term for the two points.
        var a = Math.Pow(Math.Sin(R(lat2 - lat1) / 2), 2) + Math.Cos(R(lat1)) * Math.Cos(R(lat2)) * Math.Pow(Math.Sin(R(lon2 - lon1) / 2), 2);
        // Clamping to 1 keeps Asin defined when rounding pushes the term just above 1. The arc
        // length in meters on a sphere of radius 6,371,000 m (about 111.2 km per degree) is then
        // turned into nautical miles.
        return 6371000.0 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a))) / Tracker.Core.Geo.MetersPerNm;
    }

    private JsonObject Review(LocalUser me, string id, JsonObject b)
    {
        RequirePerm(me, "pireps");
        var p = _db.Pireps.FirstOrDefault(x => x.Id == id && x.CompanyId == me.CompanyId) ?? throw Fail(404, "PIREP not found.");
        // Staff cannot judge their own pireps; admins can.
        if (p.UserId == me.Id && !IsAdmin(me)) throw Fail(403, "You cannot review your own PIREP.");
        var comment = Text(b["comment"], 1000);
        // Already reviewed pireps can be decided again; the new decision replaces the old one.
        switch (b["decision"]?.ToString())
        {
            case "accept": p.Status = "Accepted"; break;
            case "reject":
                // Rejecting needs a non-empty comment; accepting does not, and an accept without a
                // comment clears any earlier staff comment.
                if (comment is null) throw Fail(400, "A comment is required to reject a PIREP.");
                p.Status = "Rejected"; break;
            case "reset":
                // Reset puts the pirep back in the queue and clears all review fields, then
                // returns early so no reviewer is recorded.
                p.Status = "Pending"; p.StaffComment = null; p.ReviewedBy = null; p.ReviewedAt = null;
                Save();
                return new JsonObject { ["id"] = id, ["status"] = "Pending" };
            default: throw Fail(400, "Unknown decision.");
        }
        p.StaffComment = comment;
        // The reviewer is stored by user id; Summary resolves it to a name when listing.
        p.ReviewedBy = me.Id;
        p.ReviewedAt = Now();
        Save();
        return new JsonObject { ["id"] = id, ["status"] = p.Status };
    }

    // ------------------------------------------------------------------
    // Profil pilote
    // ------------------------------------------------------------------

    private JsonObject Profile(LocalUser me)
    {
        var p = me.Profile;
        // Hub and next hub are added from the airport database so their place details can be shown
        // even if the company never listed them.
        var config = WithAirports(CompanyOf(me).Config, Upper(p["hub"]), Upper(p["nextHub"]));
        // Covers all of this pilot's pireps, whatever their status.
        var all = _db.Pireps.Where(x => x.UserId == me.Id).ToList();
        var accepted = all.Where(x => x.Status == "Accepted").ToList();
        var rejected = all.Count(x => x.Status == "Rejected");
        var hub = NullIfEmpty(Upper(p["hub"]));
        var nextHub = NullIfEmpty(Upper(p["nextHub"]));
        // Accepted flights departing from the current hub; the same number is shown as progress
        // toward the next hub.
        var fromHub = accepted.Count(x => hub is not null && x.Departure == hub);
        var landingCount = accepted.Sum(x => x.LandingCount);
        var places = config["places"] as JsonObject ?? new JsonObject();
        var schedule = config["schedule"] as JsonArray ?? new JsonArray();
        var fleet = config["fleet"] as JsonArray ?? new JsonArray();
        // The required count is truncated to an int, and missing gives 0.
        var required = (int)(Num(p["nextHubFlightsRequired"]) ?? 0);
        return new JsonObject
        {
            ["pilot"] = new JsonObject
            {
                ["id"] = me.Login,
                ["name"] = me.Name,
                ["rank"] = p["rank"]?.ToString() ?? "",
                ["memberSince"] = me.CreatedAt,
                ["hub"] = hub,
                ["hubSince"] = p["hubSince"]?.ToString(),
                ["nextHub"] = nextHub,
                ["nextHubFlightsRequired"] = required,
                ["nextHubRequirements"] = p["nextHubRequirements"]?.DeepClone() ?? new JsonArray(),
                ["qualifications"] = p["qualifications"]?.DeepClone() ?? new JsonArray(),
            },
            ["stats"] = new JsonObject
            {
                ["hoursMinutes"] = accepted.Sum(x => x.FlightMinutes),
                ["flights"] = accepted.Count,
                ["averageTouchdownFpm"] = landingCount > 0 ? (JsonNode)(accepted.Sum(x => x.LandingSum) / landingCount) : null,
                ["acceptanceRate"] = accepted.Count + rejected > 0 ? (JsonNode)((double)accepted.Count / (accepted.Count + rejected)) : null,
                ["pending"] = all.Count(x => x.Status == "Pending"),
            },
            // Activité du pilote dans la société : vols depuis le hub, son
            // hub vu du programme de l'entreprise, et son prochain hub déclaré.
            ["hub"] = hub is null ? null : new JsonObject
            {
                ["code"] = hub,
                ["place"] = places[hub]?.DeepClone(),
                ["since"] = p["hubSince"]?.ToString(),
                ["lines"] = schedule.Count(f => f?["departure"]?.ToString() == hub),
                ["fleet"] = new JsonArray(fleet.Where(f => f?["base"]?.ToString() == hub)
                    .Select<JsonNode?, JsonNode>(f => new JsonObject { ["name"] = f!["name"]!.ToString(), ["count"] = (f["registrations"] as JsonArray)?.Count ?? 0 }).ToArray()),
                ["myFlights"] = fromHub,
            },
            ["nextHub"] = nextHub is null ? null : new JsonObject
            {
                ["code"] = nextHub,
                ["place"] = places[nextHub]?.DeepClone(),
                ["flightsDone"] = fromHub,
                ["flightsRequired"] = required,
                ["requirements"] = p["nextHubRequirements"]?.DeepClone() ?? new JsonArray(),
                ["lines"] = schedule.Count(f => f?["departure"]?.ToString() == nextHub),
            },
        };
    }

    // ------------------------------------------------------------------
    // Comptes (admin)
    // ------------------------------------------------------------------

    private static JsonObject PilotView(LocalUser u) => new()
    {
        ["id"] = u.Id,
        ["login"] = u.Login,
        ["name"] = u.Name,
        ["role"] = u.Role,
        ["permissions"] = new JsonArray(u.Permissions.Select(p => (JsonNode?)p).ToArray()),
        ["profile"] = u.Profile.DeepClone(),
        ["status"] = u.Status,
        ["createdAt"] = u.CreatedAt,
        ["lastLogin"] = u.LastLogin,
        ["inviteExpires"] = u.Status == "invited" ? u.InviteExpires : null,
    };

    private JsonObject ListPilots(LocalUser me)
    {
        // Lists every account of the company in every status, sorted by login.
        RequirePerm(me, "pilots");
        var users = _db.Users.Where(u => u.CompanyId == me.CompanyId).OrderBy(u => u.Login, StringComparer.Ordinal);
        return new JsonObject
        {
            ["maxPilots"] = CompanyOf(me).MaxPilots,
            ["pilots"] = new JsonArray(users.Select(u => (JsonNode)PilotView(u)).ToArray()),
        };
    }

    private static JsonObject CleanProfile(JsonNode? input, JsonObject current)
    {
        // Starts from a copy of the current profile and changes only the keys present in the
        // input; a missing or non-object input returns the copy unchanged.
        var p = (JsonObject)current.DeepClone();
        if (input is not JsonObject o) return p;
        // An empty rank is stored as "" rather than removed.
        if (o.ContainsKey("rank")) p["rank"] = Text(o["rank"], 40) ?? "";
        if (o.ContainsKey("hub"))
        {
            var hub = NullIfEmpty(Upper(o["hub"]));
            // Also applies when a hub is cleared or set for the first time; sending the same hub
            // again keeps the old date.
            if (hub != (p["hub"]?.ToString())) p["hubSince"] = Now()[..10]; // changement : la date suit
            p["hub"] = hub;
        }
        if (o.ContainsKey("nextHub")) p["nextHub"] = NullIfEmpty(Upper(o["nextHub"]));
        // Rounded and clamped to 0–1000; a non-number gives 0.
        if (o.ContainsKey("nextHubFlightsRequired")) p["nextHubFlightsRequired"] = (int)Math.Max(0, Math.Min(1000, Math.Round(Num(o["nextHubFlightsRequired"]) ?? 0)));
        if (o.ContainsKey("nextHubRequirements"))
            p["nextHubRequirements"] = new JsonArray((o["nextHubRequirements"] as JsonArray ?? new JsonArray()).Select(r => Text(r, 120)).Where(r => r is not null).Take(10).Select(r => (JsonNode)r!).ToArray());
        if (o.ContainsKey("qualifications"))
            p["qualifications"] = new JsonArray((o["qualifications"] as JsonArray ?? new JsonArray()).Select(r => Text(r, 30)).Where(r => r is not null).Take(20).Select(r => (JsonNode)r!).ToArray());
        return p;
    }

    private static (string Role, List<string> Permissions) CleanRole(JsonNode? role, JsonNode? perms)
    {
        // Any role other than pilot, staff or admin becomes pilot.
        var r = role?.ToString() is "pilot" or "staff" or "admin" ? role!.ToString() : "pilot";
        // Only staff keep permissions: names not in Permissions are dropped and duplicates
        // removed. Pilots and admins always get an empty list.
        var p = r == "staff" && perms is JsonArray arr
            ? arr.Select(x => x?.ToString() ?? "").Where(x => Permissions.Contains(x)).Distinct().ToList()
            : new List<string>();
        return (r, p);
    }

    private (int Status, JsonNode Body) CreatePilot(LocalUser me, JsonObject b)
    {
        RequirePerm(me, "pilots");
        var login = Upper(b["login"]);
        if (!Regex.IsMatch(login, "^[A-Z0-9_-]{2,16}$")) throw Fail(400, "Invalid pilot ID: 2 to 16 letters, digits, - or _.");
        var name = Text(b["name"], 80) ?? throw Fail(400, "Missing pilot name.");
        string role;
        List<string> perms;
        // A non-admin creator always creates a plain pilot; role and permissions in the body are
        // ignored.
        if (!IsAdmin(me)) { role = "pilot"; perms = new List<string>(); }
        else (role, perms) = CleanRole(b["role"], b["permissions"]);
        var company = CompanyOf(me);
        // The license counts every non-suspended account, invited ones and admins included. It is
        // checked before the duplicate-login check.
        if (_db.Users.Count(u => u.CompanyId == me.CompanyId && u.Status != "suspended") >= company.MaxPilots)
            throw Fail(403, $"License limit reached ({company.MaxPilots} active accounts).");
        // Logins are unique within a company only.
        if (_db.Users.Any(u => u.CompanyId == me.CompanyId && u.Login == login)) throw Fail(409, "This pilot ID already exists in the company.");

        var code = InviteCode();
        var u = new LocalUser
        {
            Id = _db.NextUserId++,
            CompanyId = me.CompanyId,
            Login = login,
            Name = name,
            Role = role,
            Permissions = perms,
            Profile = CheckHubs(me, CleanProfile(b["profile"], new JsonObject())),
            Status = "invited",
            InviteHash = Sha256(code),
            InviteExpires = AddMinutes(InviteDays * 24 * 60.0),
            CreatedAt = Now(),
        };
        _db.Users.Add(u);
        Save();
        // The invite code is returned once, next to the new account.
        return (201, new JsonObject { ["pilot"] = PilotView(u), ["inviteCode"] = code });
    }

    private LocalUser Member(LocalUser me, int id) =>
        _db.Users.FirstOrDefault(u => u.Id == id && u.CompanyId == me.CompanyId) ?? throw Fail(404, "Pilot not found.");

    private JsonObject UpdatePilot(LocalUser me, int id, JsonObject b)
    {
        RequirePerm(me, "pilots");
        var t = Member(me, id);
        // Non-admins with the "pilots" permission can edit pilots and their own account, but not
        // other staff or admins.
        if (!IsAdmin(me) && t.Role != "pilot" && t.Id != me.Id) throw Fail(403, "Only an administrator can edit a staff account.");
        // A present but empty name keeps the current name.
        var name = b.ContainsKey("name") ? Text(b["name"], 80) ?? t.Name : t.Name;
        var profile = CheckHubs(me, CleanProfile(b["profile"], t.Profile));
        var role = t.Role;
        var perms = t.Permissions;
        var status = t.Status;
        if (b.ContainsKey("role") || b.ContainsKey("permissions"))
        {
            if (!IsAdmin(me)) throw Fail(403, "Only an administrator can change a role.");
            (role, perms) = CleanRole(b["role"] ?? (JsonNode?)t.Role, b["permissions"] ?? (JsonNode?)new JsonArray(t.Permissions.Select(x => (JsonNode?)x).ToArray()));
        }
        if (b.ContainsKey("status"))
        {
            var s = b["status"]?.ToString();
            if (s is not ("active" or "suspended")) throw Fail(400, "Unknown status.");
            if (t.Id == me.Id && s == "suspended") throw Fail(400, "You cannot suspend your own account.");
            // Suspending always wins. Reactivating a suspended account restores active if it has a
            // password, otherwise invited, and "active" on an account that is not suspended keeps
            // its current status.
            status = s == "suspended" ? "suspended" : t.Status == "suspended" ? (t.PassHash is not null ? "active" : "invited") : t.Status;
        }
        // An admin cannot be demoted or suspended unless another active admin remains in the
        // company.
        if (t.Role == "admin" && (role != "admin" || status == "suspended")
            && !_db.Users.Any(u => u.CompanyId == me.CompanyId && u.Role == "admin" && u.Status == "active" && u.Id != t.Id))
            throw Fail(400, "The company must keep at least one active administrator.");

        // Changes are applied only after every check has passed, so a refused request leaves the
        // account as it was.
        t.Name = name;
        t.Profile = profile;
        t.Role = role;
        t.Permissions = perms;
        t.Status = status;
        // A suspended account loses all sessions at once, on top of Authenticate refusing it.
        if (status == "suspended") _db.Sessions.RemoveAll(s => s.UserId == t.Id);
        Save();
        return new JsonObject { ["pilot"] = PilotView(t) };
    }

    private JsonObject ResetInvite(LocalUser me, int id)
    {
        RequirePerm(me, "pilots");
        var t = Member(me, id);
        // Non-admins can reset only plain pilots.
        if (!IsAdmin(me) && t.Role != "pilot") throw Fail(403, "Only an administrator can reset a staff account.");
        if (t.Id == me.Id) throw Fail(400, "You cannot reset your own account here.");
        // A suspended account must be reactivated through UpdatePilot first.
        if (t.Status == "suspended") throw Fail(400, "Reactivate this account first.");
        var code = InviteCode();
        // The new invite replaces any earlier one. The password and lock are cleared and all
        // sessions end, so the user must activate again.
        t.InviteHash = Sha256(code);
        t.InviteExpires = AddMinutes(InviteDays * 24 * 60.0);
        t.Status = "invited";
        t.PassHash = null;
        t.PassSalt = null;
        t.FailedLogins = 0;
        t.LockedUntil = null;
        _db.Sessions.RemoveAll(s => s.UserId == t.Id);
        Save();
        return new JsonObject { ["pilot"] = PilotView(t), ["inviteCode"] = code };
    }

    // ------------------------------------------------------------------
    // Validation des hubs : aux codes déjà connus de la société s'ajoutent ceux de la base d'aéroports (lecture seule)
    // ------------------------------------------------------------------

    /// <summary>Hubs et prochain hub doivent être des codes que le serveur connaît — sans quoi le calcul des heures, des LZ et des check flights boite en silence.</summary>
    private JsonObject CheckHubs(LocalUser me, JsonObject profile)
    {
        // Missing hub values are skipped, so only hubs that are set must be known to the company
        // or the airport database.
        var unknown = UnknownPlaces(CompanyOf(me).Config, new[] { profile["hub"]?.ToString(), profile["nextHub"]?.ToString() });
        if (unknown.Count > 0) throw Fail(400, "Unknown hub: " + string.Join(", ", unknown) + ". Enter an ICAO code (e.g. LSGG) or a company place.");
        return profile;
    }

    // ------------------------------------------------------------------
    // Base locale (fichier JSON)
    // ------------------------------------------------------------------

    private static LocalDb LoadDb(string path)
    {
        try
        {
            // A missing file, or a file holding only JSON null, gives an empty database.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<LocalDb>(File.ReadAllText(path), DbJson) ?? new LocalDb();
        }
        catch (JsonException) { /* base illisible : on repart d'une base vide */ }
        return new LocalDb();
    }

    private void Save()
    {
        // Serializes the whole database to a temporary file, then moves it over the real file with
        // overwrite. If the write fails midway, the existing file is left as it was.
        var tmp = _dbPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_db, DbJson));
        File.Move(tmp, _dbPath, true);
    }
}

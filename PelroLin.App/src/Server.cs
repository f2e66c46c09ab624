/*
 * Talks to the crew server over HTTP with JSON bodies and keeps the session in session.json inside
 * the data folder. Every request goes through SendAsync or GetArrayAsync into SendRawAsync, which
 * adds the bearer token and turns network failures and non-success statuses into ServerException.
 * A 401 on a request made with the saved token clears that token. LoginAsync or RestoreAsync must
 * succeed before calls that need a token. Both also load the company config, which is then cached
 * for 10 minutes, while the review-queue count is cached for 60 seconds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.Tracker.Core;

namespace PelroLin.App;

/// <summary>
/// Carries the HTTP status of a failure. Local checks use 400, and an unreachable server or a
/// timeout uses 503.
/// </summary>
public sealed class ServerException : Exception
{
    public ServerException(HttpStatusCode status, string message) : base(message) => Status = status;

    public HttpStatusCode Status { get; }
    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;
}

/// <summary>Session saved on disk. Only the login token is kept - never the password.</summary>
public sealed class SessionFile
{
    public string ServerUrl { get; set; } = "https://tracker-server.example";
    public string Company { get; set; } = "";
    public string Login { get; set; } = "";
    public string? Token { get; set; }
}

/// <summary>
/// Talks to the crew server: login, company data, the PIREP review queue and generic requests.
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// A request that runs past 20 seconds raises TaskCanceledException, which SendRawAsync reports
    /// as 503.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Guards _session, _me, _company and _companyFetched, which login, restore and ForgetToken
    /// replace together.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _sessionPath;
    private SessionFile _session;
    private JsonObject? _me;
    private CompanyConfig? _company;
    /// <summary>
    /// MinValue makes the next cache-age check fail, so the next read goes to the server.
    /// </summary>
    private DateTime _companyFetched = DateTime.MinValue;
    private int _queueCount;
    private DateTime _queueFetched = DateTime.MinValue;

    public ServerClient(string dataFolder)
    {
        _sessionPath = Path.Combine(dataFolder, "session.json");
        _session = Load(_sessionPath);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("TalvaTro/1.0.0");
    }

    /// <summary>
    /// Returns the shared instance, not a copy, so changes a caller makes to it change the client's
    /// session.
    /// </summary>
    public SessionFile Session { get { lock (_lock) return _session; } }
    public bool HasToken => !string.IsNullOrEmpty(Session.Token);
    public JsonObject? Me { get { lock (_lock) return _me; } }
    public CompanyConfig? Company { get { lock (_lock) return _company; } }
    public string? PilotLogin => Me?["login"]?.GetValue<string>();
    public string? PilotName => Me?["name"]?.GetValue<string>();

    /// <summary>
    /// The match is exact and case-sensitive. With no profile or no permissions array, the result
    /// is false.
    /// </summary>
    public bool Can(string permission) =>
        Me?["permissions"] is JsonArray p && p.Any(n => n?.GetValue<string>() == permission);

    /// <summary>The client key is derived from the password (PBKDF2) and never stored.</summary>
    public static string ClientKey(string company, string login, string password)
    {
        // Company and login are trimmed and upper-cased, so " ab " and "AB" give the same key.
        // Company " ab " with login "cd" gives the salt "pelrolin:AB:CD".
        var salt = Encoding.UTF8.GetBytes("pelrolin:" + company.Trim().ToUpperInvariant() + ":" + login.Trim().ToUpperInvariant());
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);
        // 32 bytes become 64 lowercase hex characters.
        return Convert.ToHexString(key).ToLowerInvariant();
    }

    public async Task<JsonObject?> LoginAsync(string server, string company, string login, string password, string? inviteCode)
    {
        server = NormalizeServer(server);
        var body = new JsonObject { ["company"] = company.Trim(), ["login"] = login.Trim(), ["clientKey"] = ClientKey(company, login, password) };
        if (inviteCode != null)
        {
            body["inviteCode"] = inviteCode.Trim();
        }
        // An invite code switches the request to account activation. The body is the same apart
        // from the added code.
        var path = inviteCode != null ? "/v1/auth/activate" : "/v1/auth/login";
        // A null token sends no Authorization header. The override targets the new address, and it
        // also stops a 401 here from clearing the saved session.
        var response = await SendAsync(HttpMethod.Post, path, body, token: null, serverOverride: server);
        // If the response has no "token", this throws before any session state changes.
        var token = response["token"]!.GetValue<string>();
        lock (_lock)
        {
            _session = new SessionFile { ServerUrl = server, Company = company.Trim().ToUpperInvariant(), Login = login.Trim().ToUpperInvariant(), Token = token };
            _me = response["me"] as JsonObject;
            _company = null;
            // Both caches are reset so data from the previous account is not served.
            _companyFetched = DateTime.MinValue;
            _queueFetched = DateTime.MinValue;
            Save();
        }
        // The session is already saved at this point. If this fetch fails, the exception
        // propagates but the new token is kept.
        await RefreshCompanyAsync(force: true);
        return _me;
    }

    public async Task LogoutAsync()
    {
        // Failures are ignored so the local token is cleared whatever the server says.
        try { await SendAsync(HttpMethod.Post, "/v1/auth/logout", null); } catch { /* may already be invalid */ }
        ForgetToken();
    }

    public void ForgetToken()
    {
        // Server address, company and login stay in the file; only the token, profile and company
        // config are cleared.
        lock (_lock) { _session.Token = null; _me = null; _company = null; Save(); }
    }

    /// <summary>Restores the pilot's profile from the saved token. False if the token is rejected.</summary>
    public async Task<bool> RestoreAsync()
    {
        // Without a saved token it returns false without any network call.
        if (!HasToken)
        {
            return false;
        }
        try
        {
            var me = await SendAsync(HttpMethod.Get, "/v1/me");
            lock (_lock) _me = me;
            await RefreshCompanyAsync(force: true);
            return true;
        }
        catch (ServerException ex) when (ex.IsUnauthorized || ex.Status == HttpStatusCode.Forbidden)
        {
            // Only 401 and 403 reach this point. Other failures, such as an unreachable server,
            // propagate and the token is kept.
            ForgetToken();
            return false;
        }
    }

    public async Task<CompanyConfig?> RefreshCompanyAsync(bool force = false)
    {
        // Unless forced, a config fetched 9 minutes ago is returned as it is, and one fetched 10
        // minutes ago is fetched again.
        if (!force && Company != null && (DateTime.UtcNow - _companyFetched).TotalMinutes < 10)
        {
            return Company;
        }
        var response = await SendAsync(HttpMethod.Get, "/v1/company");
        var cfg = response.Deserialize<CompanyConfig>(TrackerJson.Options)!;
        lock (_lock)
        {
            _company = cfg;
            _companyFetched = DateTime.UtcNow;
        }
        return cfg;
    }

    /// <summary>Pending review count. 0 without the pireps permission. Cached ~60s.</summary>
    public async Task<int> QueueCountAsync()
    {
        // Checked before the cache, so an account without the permission never queries the server.
        if (!Can("pireps"))
        {
            return 0;
        }
        if ((DateTime.UtcNow - _queueFetched).TotalSeconds < 60)
        {
            return _queueCount;
        }
        var response = await SendAsync(HttpMethod.Get, "/v1/pireps/count");
        _queueCount = response["count"]!.GetValue<int>();
        _queueFetched = DateTime.UtcNow;
        return _queueCount;
    }

    /// <summary>
    /// The next QueueCountAsync call then goes to the server.
    /// </summary>
    public void InvalidateQueue() => _queueFetched = DateTime.MinValue;

    public Task<JsonObject?> GetAsync(string path) => SendAsync(HttpMethod.Get, path);
    public Task<JsonObject?> PostAsync(string path, JsonNode? body) => SendAsync(HttpMethod.Post, path, body);
    public Task<JsonObject?> PutAsync(string path, JsonNode? body) => SendAsync(HttpMethod.Put, path, body);
    public Task<JsonObject?> PatchAsync(string path, JsonNode? body) => SendAsync(HttpMethod.Patch, path, body);

    public async Task<JsonArray> GetArrayAsync(string path)
    {
        // Calls SendRawAsync directly because SendAsync would turn an array into an empty object.
        // A response that is not an array becomes an empty array.
        var response = await SendRawAsync(HttpMethod.Get, path, null, Session.Token, null);
        return response as JsonArray ?? [];
    }

    private async Task<JsonObject?> SendAsync(HttpMethod method, string path, JsonNode? body = null,
        string? token = SessionToken, string? serverOverride = null)
    {
        // The default SessionToken is a marker that means "use the saved token". A null token sends
        // no Authorization header, and any other value is sent as it is.
        var response = await SendRawAsync(method, path, body, token == SessionToken ? Session.Token : token, serverOverride);
        // An empty body or a response that is not an object becomes an empty JsonObject.
        return response as JsonObject ?? [];
    }

    private async Task<JsonNode?> SendRawAsync(HttpMethod method, string path, JsonNode? body,
        string? token, string? serverOverride)
    {
        // The override is only used during login, before the session holds the new address.
        var server = serverOverride ?? Session.ServerUrl;
        if (string.IsNullOrWhiteSpace(server))
        {
            throw new ServerException(HttpStatusCode.BadRequest, "Server address not set.");
        }

        // Removing the trailing slash avoids "//" in the URL, because paths start with "/".
        using var request = new HttpRequestMessage(method, server.TrimEnd('/') + path);
        if (token != null)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        if (body != null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new ServerException(HttpStatusCode.ServiceUnavailable, "Server unreachable. Check your Internet connection and the server address.");
        }
        using (response)
        {
            // The body is read even on failure so the server's error message can be shown.
            var text = await response.Content.ReadAsStringAsync();
            JsonNode? parsed = null;
            try
            {
                // An empty or non-JSON body leaves parsed null, and the status check below still
                // runs.
                parsed = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                // non-JSON body
            }
            if (!response.IsSuccessStatusCode)
            {
                // Uses the body's "error" text if present, for example "Server error (500)."
                // otherwise.
                var message = parsed?["error"]?.GetValue<string>() ?? $"Server error ({(int)response.StatusCode}).";
                // Stale session against the current server address - not during login/activation.
                if (response.StatusCode == HttpStatusCode.Unauthorized && token != null && serverOverride == null)
                {
                    // Only a request made with a token, without an override, clears the session.
                    ForgetToken();
                }
                throw new ServerException(response.StatusCode, message);
            }
            // Can be null when a successful response has an empty or non-JSON body.
            return parsed;
        }
    }

    /// <summary>
    /// The comparison is by string value, so a token argument equal to "session" also selects the
    /// saved token.
    /// </summary>
    private const string SessionToken = "session";

    private static string NormalizeServer(string server)
    {
        server = server.Trim().TrimEnd('/');
        if (server.Length == 0)
        {
            throw new ServerException(HttpStatusCode.BadRequest, "Enter the server address.");
        }
        if (!server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            server = "https://" + server;
        }
        if (!Uri.TryCreate(server, UriKind.Absolute, out var uri))
        {
            throw new ServerException(HttpStatusCode.BadRequest, "Invalid server address.");
        }
        if (uri.Scheme == "http" && !uri.IsLoopback)
        {
            throw new ServerException(HttpStatusCode.BadRequest, "The server address must start with https://");
        }
        return server;
    }

    /// <summary>
    /// A missing file, a null result or malformed JSON gives default settings. File read errors are
    /// not caught.
    /// </summary>
    private static SessionFile Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var session = JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path), TrackerJson.Options);
                if (session != null)
                {
                    return session;
                }
            }
        }
        catch (JsonException)
        {
            // corrupt session file - start with a fresh one
        }
        return new SessionFile();
    }

    private void Save()
    {
        // Writing to a temp file and then moving it over the real one means an interrupted write
        // never leaves a half-written session.json.
        var tmp = _sessionPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_session, TrackerJson.Options));
        File.Move(tmp, _sessionPath, overwrite: true);
    }
}

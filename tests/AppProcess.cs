// The built app started as a process, exactly as a user starts it, for the tests of the /api jobs:
//   using var app = await AppProcess.StartAsync("--sim-clock");   // extra arguments after the usual ones
//   var session = await app.PostAsync("/api/trial");              // JSON helpers send the X-HR-Token header
//   var (status, json) = await app.SendAsync(HttpMethod.Get, "/api/profile");   // status without throwing
// StartAsync runs `dotnet PelroLin.App.dll --data TEMP --no-window --port FREE --local-port FREE ...`,
// waits for the printed address and reads the per-run token from the served index.html. Get/Post/
// Put/Patch throw on a non-success status (with the body in the message). Dispose sends Ctrl+C (SIGINT
// where the OS has it), kills the process if it has not exited within 5 s, and deletes the data folder;
// Stop does the same but keeps the folder until Dispose.
// Child runs any other `dotnet X.dll` (the stand-ins in stubs/, see StubDll) with the same stop.
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelroLin.Tests;

public sealed partial class AppProcess : IDisposable
{
    private readonly Child _child;
    private readonly HttpClient _http;

    public string DataDir { get; }
    public Uri Url { get; }
    public int LocalPort { get; }
    public string Token { get; }
    public string Output => _child.Output;

    private AppProcess(Child child, string dataDir, int localPort, Uri url, string token)
    {
        _child = child; DataDir = dataDir; LocalPort = localPort; Url = url; Token = token;
        _http = new HttpClient { BaseAddress = url, Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add("X-HR-Token", token);
    }

    public static async Task<AppProcess> StartAsync(params string[] extraArgs)
    {
        var data = Path.Combine(Path.GetTempPath(), "pelrolin-test-" + Guid.NewGuid().ToString("N"));
        var localPort = FreePort();
        var child = Child.Start(AppDll,
            ["--data", data, "--no-window", "--port", FreePort().ToString(), "--local-port", localPort.ToString(), .. extraArgs]);
        try
        {
            var line = await child.WaitForLineAsync(AddressLine(), TimeSpan.FromSeconds(30));
            var url = new Uri(AddressLine().Match(line).Value);
            using var http = new HttpClient();
            var page = await http.GetStringAsync(url);
            var token = TokenInPage().Match(page) is { Success: true } m ? m.Groups[1].Value
                : throw new InvalidOperationException("No token in the served index.html.");
            return new AppProcess(child, data, localPort, url, token);
        }
        catch { child.Dispose(); throw; }
    }

    public async Task<(int Status, JsonNode? Json)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var res = await _http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        return ((int)res.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    public Task<JsonNode?> GetAsync(string path) => OkAsync(HttpMethod.Get, path, null);
    public Task<JsonNode?> PostAsync(string path, object? body = null) => OkAsync(HttpMethod.Post, path, body);
    public Task<JsonNode?> PutAsync(string path, object? body) => OkAsync(HttpMethod.Put, path, body);
    public Task<JsonNode?> PatchAsync(string path, object? body) => OkAsync(HttpMethod.Patch, path, body);

    private async Task<JsonNode?> OkAsync(HttpMethod method, string path, object? body)
    {
        var (status, json) = await SendAsync(method, path, body);
        return status is >= 200 and < 300 ? json
            : throw new HttpRequestException($"{method} {path} answered {status}: {json?.ToJsonString()}");
    }

    /// <summary>Plays a flight file on the X-Plane stand-in at the port the app follows, until the app
    /// reports flight <paramref name="id"/> finished.</summary>
    public async Task PlayUntilFinishedAsync(string id, int xplanePort, string flightFile, int speed, int seconds)
    {
        using var standIn = Child.Start(StubDll("XPlaneWebApi"), ["--port", xplanePort.ToString(), "--speed", speed.ToString(), flightFile]);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while ((await GetAsync("/api/state"))!["finishedPirepId"]?.GetValue<string>() != id)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The flight did not finish.\n" + Output + standIn.Output);
            await Task.Delay(200);
        }
    }

    /// <summary>Stops the app as Ctrl+C does and keeps its data folder until Dispose.</summary>
    public void Stop() => _child.Stop();

    public void Dispose()
    {
        _http.Dispose();
        _child.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        try { return ((System.Net.IPEndPoint)l.LocalEndpoint).Port; }
        finally { l.Stop(); }
    }

    public static string AppDll { get; } = Path.Combine(AppContext.BaseDirectory, "PelroLin.App.dll");

    /// <summary>The folder holding PelroLin.sln, above the test assembly.</summary>
    public static string RepoRoot { get; } = FindRoot();

    private static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "PelroLin.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("PelroLin.sln not found above " + AppContext.BaseDirectory);
    }

    /// <summary>A stand-in's built dll, stubs/NAME/bin/CONFIG/TFM/NAME.dll, in the tests' own configuration.</summary>
    public static string StubDll(string name)
    {
        var tfm = new DirectoryInfo(AppContext.BaseDirectory);
        return Path.Combine(RepoRoot, "stubs", name, "bin", tfm.Parent!.Name, tfm.Name, name + ".dll");
    }

    [GeneratedRegex(@"http://localhost:\d+/")] private static partial Regex AddressLine();
    [GeneratedRegex("\"([0-9A-Fa-f]{32})\"")] private static partial Regex TokenInPage();

    /// <summary>`dotnet DLL ARGS` with its output collected; Dispose stops it as Ctrl+C would.</summary>
    public sealed class Child : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new();
        private readonly List<(Regex Pattern, TaskCompletionSource<string> Done)> _waits = new();

        private Child(Process p) => _p = p;

        public string Output { get { lock (_out) return _out.ToString(); } }

        public static Child Start(string dll, IEnumerable<string> args, IDictionary<string, string?>? environment = null)
        {
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(dll);
            foreach (var a in args) psi.ArgumentList.Add(a);
            foreach (var (k, v) in environment ?? new Dictionary<string, string?>()) psi.Environment[k] = v;
            var c = new Child(new Process { StartInfo = psi });
            c._p.OutputDataReceived += (_, e) => c.Add(e.Data);
            c._p.ErrorDataReceived += (_, e) => c.Add(e.Data);
            c._p.Start();
            c._p.BeginOutputReadLine();
            c._p.BeginErrorReadLine();
            return c;
        }

        private void Add(string? line)
        {
            if (line is null) return;
            lock (_out)
            {
                _out.AppendLine(line);
                foreach (var w in _waits.Where(w => w.Pattern.IsMatch(line)).ToList())
                {
                    w.Done.TrySetResult(line);
                    _waits.Remove(w);
                }
            }
        }

        public async Task<string> WaitForLineAsync(Regex pattern, TimeSpan timeout)
        {
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_out)
            {
                var seen = _out.ToString().Split('\n').FirstOrDefault(pattern.IsMatch);
                if (seen != null) return seen;
                _waits.Add((pattern, done));
            }
            if (await Task.WhenAny(done.Task, Task.Delay(timeout)) != done.Task)
                throw new TimeoutException($"No line matching {pattern} from {_p.StartInfo.ArgumentList[0]}:\n{Output}");
            return await done.Task;
        }

        /// <summary>The exit code once the process ends by itself within the timeout.</summary>
        public int WaitForExit(TimeSpan timeout)
        {
            if (!_p.WaitForExit(timeout)) throw new TimeoutException("Still running:\n" + Output);
            _p.WaitForExit(); // the output read to its end
            return _p.ExitCode;
        }

        public void Stop()
        {
            if (_p.HasExited) return;
            if (!OperatingSystem.IsWindows()) kill(_p.Id, 2); // SIGINT, as Ctrl+C
            if (!_p.WaitForExit(5000)) _p.Kill(entireProcessTree: true);
            _p.WaitForExit();
        }

        public void Dispose()
        {
            try { Stop(); }
            finally { _p.Dispose(); }
        }

        [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int sig);
    }
}

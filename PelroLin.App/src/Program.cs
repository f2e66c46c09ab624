/*
 * Starts the desktop tracker: it reads command-line switches, sets up logging in the data folder,
 * allows one running instance per data folder, restores or creates a server session, then runs the
 * web server and the flight tracker until cancelled. A second launch on the same folder opens a
 * window on the URL the first instance wrote to instance.url, then exits. One
 * CancellationTokenSource drives shutdown and is fired by Ctrl+C or by the idle watcher. After it
 * fires, an active flight is stopped, the instance file is removed and both loops get up to three
 * seconds to finish.
 */
using System.Globalization;
using System.Text.Json;
using PelroLin.App;
using PelroLin.Tracker.Core;
using PelroLin.Tracker.XPlane;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        // Both the thread defaults and the current thread use the invariant culture, so numbers
        // and dates are parsed and written the same way on every machine, for example "1.5" and
        // never "1,5".
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

        string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelroLin");
        var xplaneUrl = new Uri("http://localhost:8086");
        int port = 0; // 0 = automatic free port
        int localPort = LocalServer.DefaultPort; // local server port
        string? localSetupKey = null; // local setup key (optional)
        bool simClock = false;
        bool openWindow = true;
        var simulator = SimulatorChoice.Auto;

        // Switches that take a value read the next argument with ++i and skip past it; unknown
        // arguments are ignored.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": dataFolder = args[++i]; break;
                case "--xplane": xplaneUrl = new Uri(args[++i]); break;
                case "--sim":
                    // Any name other than the listed ones falls back to Auto.
                    simulator = args[++i].ToLowerInvariant() switch
                    {
                        "xplane" or "x-plane" => SimulatorChoice.XPlane,
                        "msfs" => SimulatorChoice.Msfs,
                        _ => SimulatorChoice.Auto,
                    };
                    break;
                case "--port": port = int.Parse(args[++i]); break;
                case "--sim-clock": simClock = true; break;
                case "--no-window": openWindow = false; break;
                case "--local-port": localPort = int.Parse(args[++i]); break;
                case "--local-setup-key": localSetupKey = args[++i]; break;
            }
        }

        // The folder is created before the handlers below are attached, because both of them
        // append to application.log inside it.
        Directory.CreateDirectory(dataFolder);
        // The log write is wrapped on its own, so a failed write still lets the error dialog
        // appear.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                File.AppendAllText(Path.Combine(dataFolder, "application.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  FATAL ERROR: {e.ExceptionObject}{Environment.NewLine}");
            }
            catch { }
            NativeDialog.Error("PelroLin Crew stopped because of an unexpected error.\n\n"
                               + (e.ExceptionObject as Exception)?.Message
                               + "\n\nDetails were saved in:\n" + Path.Combine(dataFolder, "application.log"));
        };
        // Marks exceptions from unawaited tasks as observed so they do not surface as unhandled
        // errors.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();

        var logPath = Path.Combine(dataFolder, "application.log");
        var logLock = new object();
        // The lock serialises writes from the server, the tracker and the idle watcher so lines do
        // not interleave; file errors are swallowed so logging never throws.
        Action<string> log = message =>
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}";
            lock (logLock)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(logPath, line + Environment.NewLine);
                }
                catch { }
            }
        };

        // ── One instance per data space ─────────────────────────────────────
        // No matter how many shortcuts you click, there is just one TalvaTro application.
        string instanceFile = Path.Combine(dataFolder, "instance.url");
        // The full path is lowercased before hashing, so two spellings of the same folder share
        // one mutex while different folders can run side by side; only the first 16 hex characters
        // are kept.
        string instanceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(dataFolder).ToLowerInvariant())))[..16];
        // firstInstance is false when another process already owns this name; the mutex is held
        // until Main returns through the using declaration.
        using var mutex = new Mutex(initiallyOwned: true, "TalvaTro-" + instanceHash, out bool firstInstance);
        using var appMutex = new Mutex(initiallyOwned: false, "TalvaTroApp"); // taskbar/tray icon
        var launcher = new WindowLauncher(Path.Combine(dataFolder, "Fenetre"), log);

        // Later instances do not start servers; if instance.url is absent they simply exit.
        if (!firstInstance)
        {
            if (File.Exists(instanceFile))
                launcher.Open(File.ReadAllText(instanceFile).Trim(), 1440, 900, "principale");
            return 0;
        }

        // Binding the loopback listener to port 0 makes the OS pick a free port, which is read
        // back and released for the web server to use.
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        var store = new LocalStore(dataFolder);
        // Shared settings: this installation can talk to the server
        var serverClient = new ServerClient(dataFolder);
        // Reads serverClient.Company on each call, so the tracker sees a company loaded after a
        // later sign-in.
        CompanyConfig companyConfig() => serverClient.Company;
        var localServer = new LocalServer(dataFolder, localPort, log, localSetupKey);
        // The local server runs at startup only when a setup key was given or the saved session
        // points at it.
        if (localSetupKey != null || localServer.IsMine(serverClient.Session.ServerUrl)) localServer.Start();

        // Restore an existing session
        if (serverClient.HasToken)
        {
            try
            {
                if (await serverClient.RestoreAsync())
                    log($"Session restored: {serverClient.PilotLogin} ({serverClient.Session.Company})");
                else
                    log("Session expired: please sign in again.");
            }
            catch (ServerException e)
            {
                log($"Server unreachable at startup ({e.Message}). Sign in again once it responds.");
            }
        }

        // No session and no built-in server URL: TRIAL mode.
        // Only when we manage the local company — an explicit remote URL always wins.
        if (serverClient.Me == null && string.IsNullOrEmpty(ServerDefaults.Url))
        {
            // Trial mode applies only when no server URL is saved or the saved one belongs to this
            // local server.
            if (string.IsNullOrEmpty(serverClient.Session.ServerUrl) || localServer.IsMine(serverClient.Session.ServerUrl))
            {
                try
                {
                    if (localServer.Start())
                    {
                        // Creates or reuses the demo company from the example configuration and
                        // returns credentials that are used at once to sign in.
                        var (company, login, password) = localServer.EnsureTrial(dataFolder, LocalServer.ExampleConfig());
                        await serverClient.LoginAsync(localServer.Url, company, login, password, null);
                        log("Trial mode: signed in automatically to the demo company.");
                    }
                }
                catch (Exception e) { log("Trial mode unavailable (" + e.Message + "). Use the sign-in screen."); }
            }
        }

        var tracker = new TrackerService(store, companyConfig,
            new XPlaneOptions { BaseUrl = xplaneUrl, Clock = simClock ? ClockSource.SimRunningTime : ClockSource.Wall },
            log, simulator, null);

        // server is declared before it is assigned because the local function captures it; the
        // callback runs only after assignment, which justifies server!.
        WebServer? server = null;
        void openCompactWindow() => launcher.Open(server!.Url + "#/compact", 420, 720, "compact");
        server = new WebServer(port, store, tracker, serverClient, localServer, log, openWindow ? () => openCompactWindow() : null);

        server.Start();
        // The URL is written only after Start, so a second instance never reads an address that is
        // not yet listening.
        File.WriteAllText(instanceFile, server.Url);
        log($"PelroLin Crew ready (data: {dataFolder})");
        Console.WriteLine();
        Console.WriteLine($"  If no window opens, open this address in your browser: {server.Url}");
        Console.WriteLine("  To stop the application: close its window, or press Ctrl+C in this console.");
        Console.WriteLine();

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive so the shutdown steps after the wait can run.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        var serverTask = server.RunAsync(cts.Token);
        var trackerTask = tracker.RunAsync(cts.Token);

        // Application window
        if (openWindow)
        {
            launcher.Open(server.Url, 1440, 900, "principale");

            // Autoclose mode: the app closes after three minutes without requests when no flight
            // is active (so you do not have to press Ctrl+C after every flight). With no
            // window (--no-window), we do NOT auto-close: no way to open again without Ctrl+C.
            _ = Task.Run(async () =>
            {
                // Checked every 15 seconds. HadRequests keeps a window that never loaded from
                // closing the app, and an active flight always blocks auto-close.
                while (!cts.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(15), cts.Token); }
                    catch (OperationCanceledException) { break; }
                    var idle = DateTime.UtcNow - server.LastRequestUtc;
                    if (server.HadRequests && idle > TimeSpan.FromMinutes(3) && !tracker.HasActiveFlight)
                    {
                        log("Window closed: stopping the application.");
                        cts.Cancel();
                    }
                }
            });
        }

        // Blocks until the token is cancelled, which is the only way past this line.
        try { await Task.Delay(-1, cts.Token); }
        catch (OperationCanceledException) { }

        // The flight is stopped before the servers go down so its report is written while storage
        // is still in use.
        if (tracker.HasActiveFlight) { log("Closing during a flight: the PIREP is saved as incomplete."); tracker.StopFlight(); }
        try { File.Delete(instanceFile); } catch { }
        localServer.Stop();
        // Waits for both loops, but never more than three seconds, so a stuck loop cannot hold the
        // process open.
        await Task.WhenAny(Task.WhenAll(serverTask, trackerTask), Task.Delay(3000));
        log("Application closed.");
        return 0;
    }
}

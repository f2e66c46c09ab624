/*
 * Runs the built app as separate processes and checks two lifecycles end to end. The first test
 * starts a flight, then shows that a second start on the same data folder exits at once, printing
 * the first app's address. It also shows that Ctrl+C on the first app saves the flight's PIREP as
 * incomplete. The second test creates a pilot, signs in with an invite code and has a wrong
 * password refused, then restarts on the same data and local port to find the session restored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.Tracker.Core;
using Xunit;

namespace PelroLin.Tests;

/// <summary>Starting and stopping the app and signing in and out of it, each on its own
/// started app.</summary>
public class AppLifecycleTests
{
    [Fact]
    public async Task J2_SecondStartHandsOverAndCtrlCSavesTheActiveFlightAsIncomplete()
    {
        using var app = await AppProcess.StartAsync("--xplane", $"http://localhost:{AppProcess.FreePort()}"); // no simulator there
        await app.PostAsync("/api/trial");
        // The "state" field of the reply is kept as the flight id and later compared with the
        // PIREP's FlightId in "N" form, 32 hex digits without dashes.
        var id = (await app.PostAsync("/api/flights/start", new { charter = true, aircraft = "A320", registration = "HB-JDA", departure = "LSGG", arrival = "LSZH" }))!["state"]!.GetValue<string>();

        // No browser to open here (an empty PATH), so the second start names the first one's address.
        var noBrowser = Directory.CreateTempSubdirectory().FullName;
        // Shares only the data folder with the running app and uses a port of its own.
        using (var second = AppProcess.Child.Start(AppProcess.AppDll, ["--data", app.DataDir, "--no-window", "--port", AppProcess.FreePort().ToString()],
                   new Dictionary<string, string?> { ["PATH"] = noBrowser }))
        {
            // Exit code 0 within 10 seconds: the second start ends by itself instead of serving.
            Assert.Equal(0, second.WaitForExit(TimeSpan.FromSeconds(10)));
            Assert.Contains($"Open {app.Url} manually.", second.Output);
            Assert.DoesNotContain("ready", second.Output);
        }
        // Deleted only after the using block has stopped and disposed the second process.
        Directory.Delete(noBrowser);

        // Stop keeps DataDir, so the PIREP can still be read; Dispose removes the folder at the
        // end.
        app.Stop();
        Assert.Contains("Closing during a flight: the PIREP is saved as incomplete.", app.Output);
        Assert.EndsWith("Application closed.", app.Output.TrimEnd());
        // Single() also asserts that exactly one pirep.json exists anywhere under Vols.
        var pirep = JsonSerializer.Deserialize<Pirep>(File.ReadAllText(Directory.GetFiles(Path.Combine(app.DataDir, "Vols"), "pirep.json", SearchOption.AllDirectories).Single()), TrackerJson.Options)!;
        Assert.Equal((id, false), (pirep.FlightId.ToString("N"), pirep.Complete));
    }

    [Fact]
    public async Task J4_ActivationSignOutPasswordSignInAndTheSessionKeptForTheNextStart()
    {
        using var first = await AppProcess.StartAsync();
        var server = (await first.PostAsync("/api/trial"))!["localUrl"]!.GetValue<string>();
        // The code is later sent in lower case, and company and login in other cases, so these
        // matches must ignore case.
        var code = (await first.PostAsync("/api/pilots", new { login = "jdoe", name = "Jane Doe", profile = new { rank = "First Officer", hub = "LSGG" } }))!["inviteCode"]!.GetValue<string>();
        await first.PostAsync("/api/logout");
        Assert.False((await first.GetAsync("/api/session"))!["signedIn"]!.GetValue<bool>());

        var session = (await first.PostAsync("/api/login", new { server, company = "demo", login = "jdoe", password = "correct horse", inviteCode = code.ToLowerInvariant() }))!;
        Assert.Equal((true, "JDOE", "pilot"), (session["signedIn"]!.GetValue<bool>(), session["me"]!["login"]!.GetValue<string>(), session["me"]!["role"]!.GetValue<string>()));
        await first.PostAsync("/api/logout");
        // SendAsync returns the 401 status instead of throwing as PostAsync would.
        var (status, refused) = await first.SendAsync(HttpMethod.Post, "/api/login", new { server, company = "DEMO", login = "JDOE", password = "wrong horse" });
        Assert.Equal((401, "Incorrect company, pilot ID or password."), (status, refused!["error"]!.GetValue<string>()));
        // Once activated, the pilot signs in without the invite code.
        Assert.True((await first.PostAsync("/api/login", new { server, company = "DEMO", login = "JDOE", password = "correct horse" }))!["signedIn"]!.GetValue<bool>());

        // Stops the first process but keeps its folder for the next start.
        first.Stop();
        // Later options win: the next start runs on the first one's data and local server port.
        using var next = await AppProcess.StartAsync("--data", first.DataDir, "--local-port", first.LocalPort.ToString());
        var restored = (await next.GetAsync("/api/session"))!;
        Assert.Equal((true, "JDOE", "DEMO"), (restored["signedIn"]!.GetValue<bool>(), restored["login"]!.GetValue<string>(), restored["company"]!.GetValue<string>()));
        Assert.Contains("Session restored: JDOE (DEMO)", next.Output);
    }
}

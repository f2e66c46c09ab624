using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace PelroLin.Tests;

/// <summary>One app started as a user starts it, on the X-Plane stand-in, signed in to the trial
/// company with two finished helicopter hops; the crew API and company server tests share it.</summary>
public sealed class CrewApp : IAsyncLifetime
{
    /// <summary>
    /// Passed to the app with --local-setup-key and sent by the company server tests in the
    /// X-Setup-Key header; a different key is refused there.
    /// </summary>
    public const string SetupKey = "setup-key-for-tests";

    // A helicopter hop at Geneva in X-Plane datarefs: engines on, lift off, fly about, land back and
    // shut down, 32 simulator seconds.
    private const string Hop = """
        {"t":0,"sim/flightmodel/failures/onground_any":1,"sim/flightmodel/engine/ENGN_running":[0,0,0,0,0,0,0,0],"sim/cockpit2/controls/parking_brake_ratio":1,"sim/time/paused":0,"sim/aircraft/engine/acf_num_engines":2,"sim/aircraft/view/acf_ICAO":"EC45","sim/aircraft/view/acf_tailnum":"HB-ZDA","sim/aircraft2/metadata/is_helicopter":1,"sim/flightmodel/position/latitude":46.238098,"sim/flightmodel/position/longitude":6.10895,"sim/flightmodel/position/elevation":430,"sim/flightmodel/position/y_agl":0,"sim/flightmodel/position/indicated_airspeed":0,"sim/flightmodel/position/groundspeed":0,"sim/flightmodel/position/true_psi":40,"sim/flightmodel/position/vh_ind_fpm":0,"sim/flightmodel/weight/m_fuel_total":500}
        {"t":2,"sim/flightmodel/engine/ENGN_running":[1,1,0,0,0,0,0,0],"sim/cockpit2/controls/parking_brake_ratio":0}
        {"t":6,"sim/flightmodel/failures/onground_any":1,"sim/flightmodel/position/elevation":430,"sim/flightmodel/position/y_agl":0,"sim/flightmodel/position/vh_ind_fpm":0,"sim/flightmodel/position/indicated_airspeed":0,"sim/flightmodel/position/groundspeed":0,"sim/flightmodel/position/latitude":46.238098}
        {"t":7,"sim/flightmodel/failures/onground_any":0,"sim/flightmodel/position/vh_ind_fpm":500}
        {"t":10,"sim/flightmodel/position/elevation":445,"sim/flightmodel/position/y_agl":15,"sim/flightmodel/position/indicated_airspeed":40,"sim/flightmodel/position/groundspeed":20,"sim/flightmodel/position/latitude":46.2386,"sim/flightmodel/position/longitude":6.10895}
        {"t":12,"sim/flightmodel/position/vh_ind_fpm":0}
        {"t":22,"sim/flightmodel/position/elevation":445,"sim/flightmodel/position/y_agl":15,"sim/flightmodel/position/vh_ind_fpm":0,"sim/flightmodel/position/indicated_airspeed":40,"sim/flightmodel/position/groundspeed":20,"sim/flightmodel/position/latitude":46.2395,"sim/flightmodel/position/longitude":6.1115}
        {"t":24,"sim/flightmodel/position/vh_ind_fpm":-400}
        {"t":27,"sim/flightmodel/failures/onground_any":0,"sim/flightmodel/position/elevation":431,"sim/flightmodel/position/y_agl":1,"sim/flightmodel/position/vh_ind_fpm":-300,"sim/flightmodel/position/indicated_airspeed":5,"sim/flightmodel/position/groundspeed":2,"sim/flightmodel/position/latitude":46.2383,"sim/flightmodel/position/longitude":6.1092}
        {"t":28,"sim/flightmodel/failures/onground_any":1,"sim/flightmodel/position/elevation":430,"sim/flightmodel/position/y_agl":0,"sim/flightmodel/position/vh_ind_fpm":0,"sim/flightmodel/position/indicated_airspeed":0,"sim/flightmodel/position/groundspeed":0}
        {"t":31,"sim/flightmodel/engine/ENGN_running":[1,1,0,0,0,0,0,0]}
        {"t":32,"sim/flightmodel/engine/ENGN_running":[0,0,0,0,0,0,0,0],"sim/cockpit2/controls/parking_brake_ratio":1,"sim/flightmodel/weight/m_fuel_total":494}
        """;

    private readonly int _xplanePort = AppProcess.FreePort();
    /// <summary>
    /// Holds the hop recording while the fixture lives; written in InitializeAsync and deleted in
    /// DisposeAsync.
    /// </summary>
    private readonly string _hopFile = Path.GetTempFileName();

    /// <summary>
    /// Set in InitializeAsync; the null-forgiving default only stands until then, which is why
    /// DisposeAsync checks for null.
    /// </summary>
    public AppProcess App { get; private set; } = null!;
    /// <summary>The finished hop, a local draft declared LSGG to HUG (the hospital pad, 3 NM away).</summary>
    public string HopId { get; private set; } = "";
    /// <summary>Another finished hop, declared LSGG to LSGG.</summary>
    public string HomeHopId { get; private set; } = "";

    /// <summary>
    /// Order matters: the hop file is written before any playback, the app is signed in to the
    /// trial company before any flight starts, and the hops run one after another, each finishing
    /// before the next starts.
    /// </summary>
    public async Task InitializeAsync()
    {
        File.WriteAllText(_hopFile, Hop);
        App = await AppProcess.StartAsync("--local-setup-key", SetupKey, "--xplane", $"http://localhost:{_xplanePort}", "--sim-clock");
        await App.PostAsync("/api/trial");
        // The first hop declares HUG, about 3 NM from where the recording lands back, so its
        // landing is not at the arrival; the second declares LSGG, its starting point.
        HopId = await FlyHopAsync("HUG");
        HomeHopId = await FlyHopAsync("LSGG");
    }

    /// <summary>Starts a charter on the H145 from LSGG, then plays the hop on the stand-in until the
    /// flight finishes by itself; returns the PIREP id.</summary>
    private async Task<string> FlyHopAsync(string arrival)
    {
        // The start reply's state field is taken as the flight id, which is also the id of the
        // PIREP the flight produces and the value FlyHopAsync returns.
        var started = await App.PostAsync("/api/flights/start", new { charter = true, code = "HOP", aircraft = "H145", registration = "HB-ZDA", departure = "LSGG", arrival });
        var id = started!["state"]!.GetValue<string>();
        // 32 matches the last t value in the recording; playback continues until the app reports
        // this flight finished.
        await App.PlayUntilFinishedAsync(id, _xplanePort, _hopFile, 32, 30);
        return id;
    }

    /// <summary>The configuration as the window's editor sends it back: the company's own places only.</summary>
    public static JsonObject EditorConfig(JsonNode company) => new()
    {
        ["places"] = new JsonObject(company["places"]!.AsObject().Where(p => p.Value!["company"]!.GetValue<bool>())
            .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)new JsonObject { ["name"] = p.Value!["name"]!.DeepClone(), ["latitude"] = p.Value["latitude"]!.DeepClone(), ["longitude"] = p.Value["longitude"]!.DeepClone() }))),
        ["fleet"] = company["fleet"]!.DeepClone(), ["schedule"] = company["schedule"]!.DeepClone(),
        ["charterRules"] = company["charterRules"]!.DeepClone(), ["publicSite"] = company["publicSite"]!.DeepClone(),
    };

    /// <summary>
    /// Disposes the app only if InitializeAsync got as far as starting it; the temp hop file is
    /// removed either way.
    /// </summary>
    public Task DisposeAsync()
    {
        App?.Dispose();
        File.Delete(_hopFile);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Binds the collection name used by both test classes to one shared CrewApp instance.
/// </summary>
[CollectionDefinition("crew app")]
public sealed class CrewAppCollection : ICollectionFixture<CrewApp>;

/// <summary>The crew window's /api routes, called as the window calls them.</summary>
[Collection("crew app")]
public class CrewApiTests(CrewApp fx)
{
    private AppProcess App => fx.App;
    /// <summary>
    /// Reads a node as a string and throws if the node is missing.
    /// </summary>
    private static string S(JsonNode? n) => n!.GetValue<string>();

    /// <summary>
    /// The page at / must be index.html with the __HR_TOKEN__ placeholder replaced by the run
    /// token. A bare client without the token gets 403 from /api, while the fixture's helper sees a
    /// signed-in session.
    /// </summary>
    [Fact]
    public async Task J3_WindowCarriesTheRunTokenAndTheApiAnswersOnlyWithIt()
    {
        using var http = new HttpClient { BaseAddress = App.Url };
        // Reads the page source from the repository, so the comparison follows any edit to it.
        var source = File.ReadAllText(Path.Combine(AppProcess.RepoRoot, "PelroLin.App", "wwwroot", "index.html"));
        Assert.Equal(source.Replace("__HR_TOKEN__", App.Token), await http.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/session")).StatusCode);
        Assert.True((await App.GetAsync("/api/session"))!["signedIn"]!.GetValue<bool>());
    }

    /// <summary>
    /// A schedule line whose arrival is neither a known ICAO code nor a company place is refused
    /// with 400. The same line passes once VERSOIX is added as a company place. The arrival, sent
    /// lower-case, is stored upper-cased.
    /// </summary>
    [Fact]
    public async Task J6_CompanyConfigurationIsCheckedByTheServerThenStoredAndShown()
    {
        var c = (await App.GetAsync("/api/company"))!;
        Assert.Equal(("DEMO", 3), (S(c["code"]), c["fleet"]!.AsArray().Count));
        // LSGG is listed among the places but is not a company place, so EditorConfig leaves it
        // out of what is sent back.
        Assert.False(c["places"]!["LSGG"]!["company"]!.GetValue<bool>());
        var config = CrewApp.EditorConfig(c);
        var line = new JsonObject { ["code"] = "DEM401", ["departure"] = "LSGG", ["arrival"] = "ZZZZ", ["aircraft"] = "H145", ["durationMinutes"] = 15 };
        config["schedule"]!.AsArray().Add(line);

        var (status, refused) = await App.SendAsync(HttpMethod.Put, "/api/company/config", config);
        Assert.Equal(400, status);
        Assert.Equal("Unknown place: ZZZZ. Check the ICAO code, or add this place to the company places.", S(refused!["error"]));

        // The new place is sent without a company flag; the shown configuration marks it as a
        // company place.
        config["places"]!["VERSOIX"] = new JsonObject { ["name"] = "Versoix pad", ["latitude"] = 46.29385, ["longitude"] = 6.15982 };
        line["arrival"] = "versoix";
        await App.PutAsync("/api/company/config", config);
        var shown = (await App.GetAsync("/api/company"))!;
        Assert.True(shown["places"]!["VERSOIX"]!["company"]!.GetValue<bool>());
        Assert.Contains(shown["schedule"]!.AsArray(), f => S(f!["code"]) == "DEM401" && S(f["arrival"]) == "VERSOIX");
    }

    /// <summary>
    /// Submits and accepts the home hop, then compares the profile before and after. Flights must
    /// rise by one, minutes by this flight's time (to six decimals) and next-hub progress by one.
    /// Comparing against the earlier values keeps the test independent of other tests' flights.
    /// </summary>
    [Fact]
    public async Task J7_ProfileCountsTheAcceptedFlight()
    {
        var before = (await App.GetAsync("/api/profile"))!;
        var id = fx.HomeHopId;
        await App.PostAsync($"/api/pireps/{id}/submit", new { });
        await App.PostAsync($"/api/pireps/{id}/review", new { decision = "accept" });
        var flight = (await App.GetAsync($"/api/pireps/{id}"))!["summary"]!;
        var after = (await App.GetAsync("/api/profile"))!;

        Assert.Equal(before["stats"]!["flights"]!.GetValue<int>() + 1, after["stats"]!["flights"]!.GetValue<int>());
        Assert.Equal(before["stats"]!["hoursMinutes"]!.GetValue<double>() + flight["flightTimeMinutes"]!.GetValue<double>(), after["stats"]!["hoursMinutes"]!.GetValue<double>(), 6);
        // The range brackets the 21 seconds (0.35 minutes) between lift-off at t=7 and ground
        // contact at t=28 in the recording, not the full 32 seconds.
        Assert.InRange(flight["flightTimeMinutes"]!.GetValue<double>(), 0.2, 0.5);
        // Every hop lands the same way, so the average touchdown is this flight's.
        Assert.Equal(flight["landings"]![0]!.GetValue<double>(), after["stats"]!["averageTouchdownFpm"]!.GetValue<double>());
        Assert.Equal(1.0, after["stats"]!["acceptanceRate"]!.GetValue<double>());
        // The profile stays at hub LSGG, with LSZH as the next hub needing 5 flights.
        Assert.Equal(("LSGG", "LSZH", 5), (S(after["hub"]!["code"]), S(after["nextHub"]!["code"]), after["nextHub"]!["flightsRequired"]!.GetValue<int>()));
        Assert.Equal(before["nextHub"]!["flightsDone"]!.GetValue<int>() + 1, after["nextHub"]!["flightsDone"]!.GetValue<int>());
    }

    /// <summary>
    /// For each export format, a regex captures the waypoint idents in file order. They must be:
    /// departure, the landing zone written as LZ1 rather than by its given name, the via point,
    /// then arrival. The departure is sent lower-case and must come out upper-cased.
    /// </summary>
    [Fact]
    public async Task J10_FlightPlanExportWritesDepartureLandingZoneViaArrivalInOrder()
    {
        var expected = new[] { "LSGG", "LZ1", "HUG", "LSZH" };
        // The X-Plane pattern takes lines starting with entry type 1 or 28; Multiline makes ^
        // anchor at each line.
        foreach (var (format, ident) in new[] { ("lnm", "<Ident>(.*)</Ident>"), ("msfs", "<ATCWaypoint id=\"(.*)\">"), ("xplane", @"^(?:1|28) (\S+) ") })
        {
            var r = (await App.PostAsync("/api/flightplan", new
            {
                format, code = "DEM401", category = "Helicopter", departure = "lsgg", arrival = "LSZH", via = "HUG",
                landingZones = new[] { new { name = "Versoix", latitude = 46.29385, longitude = 6.15982 } },
            }))!;
            var text = File.ReadAllText(S(r["path"]));
            // The plan file is written under the app's data directory, in a Flight plans folder.
            Assert.StartsWith(Path.Combine(App.DataDir, "Flight plans"), S(r["path"]));
            Assert.Equal(expected, Regex.Matches(text, ident, RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            // The landing zone line carries 2000 and the coordinates with six decimals, 46.29385
            // becoming 46.293850.
            if (format == "xplane") Assert.Contains("28 LZ1 DRCT 2000.000000 46.293850 6.159820\n", text);
        }
    }

    /// <summary>
    /// Follows the first hop from local draft to server record. While a draft, it is not uploaded.
    /// On submit it is queued as Pending with one critical check. A reject with a blank comment is
    /// refused. It is then accepted and leaves the queue. Finally it is read back from the server,
    /// with the trace intact.
    /// </summary>
    [Fact]
    public async Task J13_J14_DraftIsListedDetailedSubmittedReviewedAndShownFromTheServer()
    {
        var id = fx.HopId;
        var draft = (await App.GetAsync("/api/pireps?scope=mine"))!.AsArray().Single(p => S(p!["id"]) == id)!;
        Assert.Equal(("Draft", true, "HUG"), (S(draft["status"]), draft["complete"]!.GetValue<bool>(), S(draft["arrival"])));
        var local = (await App.GetAsync($"/api/pireps/{id}"))!;
        Assert.False(local["meta"]!["uploaded"]!.GetValue<bool>());
        // The single landing is not at the arrival, since the hop lands back near its start, about
        // 3 NM from HUG.
        Assert.False(Assert.Single(local["pirep"]!["landings"]!.AsArray())!["atArrival"]!.GetValue<bool>());
        var localTrace = local["trace"]!.AsArray();
        Assert.True(localTrace.Count > 10);

        Assert.Equal("Pending", S((await App.PostAsync($"/api/pireps/{id}/submit", new { comment = "Could not reach the hospital pad." }))!["status"]));
        var queued = (await App.GetAsync("/api/pireps?scope=queue"))!.AsArray();
        var check = Assert.Single(queued.Single(p => S(p!["id"]) == id)!["checks"]!.AsArray())!;
        Assert.Equal("critical", S(check["level"]));
        // The check message gives the distance to one decimal, and the pattern pins only the whole
        // number 3.
        Assert.Matches(@"^Final touchdown 3\.\d NM from the declared arrival \(HUG\)\.$", S(check["message"]));
        // The queue-count route must agree with the length of the queue list.
        Assert.Equal(queued.Count, (await App.GetAsync("/api/queue-count"))!["count"]!.GetValue<int>());

        // A comment of a single space counts as none, so the reject is refused with 400 and the
        // PIREP stays queued for the accept that follows.
        var (status, refused) = await App.SendAsync(HttpMethod.Post, $"/api/pireps/{id}/review", new { decision = "reject", comment = " " });
        Assert.Equal((400, "A comment is required to reject a PIREP."), (status, S(refused!["error"])));
        await App.PostAsync($"/api/pireps/{id}/review", new { decision = "accept", comment = "Diverted safely." });
        var reviewed = (await App.GetAsync("/api/pireps?scope=reviewed"))!.AsArray().Single(p => S(p!["id"]) == id)!;
        Assert.Equal(("Accepted", "Diverted safely."), (S(reviewed["status"]), S(reviewed["staffComment"])));
        Assert.DoesNotContain((await App.GetAsync("/api/pireps?scope=queue"))!.AsArray(), p => S(p!["id"]) == id);

        // After review the detail is served from the server: uploaded, with the accepted status
        // and the pilot comment given on submit.
        var server = (await App.GetAsync($"/api/pireps/{id}"))!;
        Assert.Equal((true, "Accepted", "Could not reach the hospital pad."), (server["meta"]!["uploaded"]!.GetValue<bool>(), S(server["meta"]!["status"]), S(server["meta"]!["pilotComment"])));
        Assert.Equal("critical", S(server["checks"]![0]!["level"]));
        var trace = server["trace"]!.AsArray();
        Assert.Equal(localTrace.Count, trace.Count);
        // Only the first and last trace points are compared: time within 0.1 s, latitude to five
        // decimals and altitude exactly, alongside the equal point count above.
        foreach (var i in new[] { 0, trace.Count - 1 })
        {
            Assert.Equal(localTrace[i]!["time"]!.GetValue<DateTime>(), trace[i]!["time"]!.GetValue<DateTime>(), TimeSpan.FromSeconds(0.1));
            Assert.Equal(localTrace[i]!["lat"]!.GetValue<double>(), trace[i]!["lat"]!.GetValue<double>(), 5);
            Assert.Equal(localTrace[i]!["altFt"]!.GetValue<int>(), trace[i]!["altFt"]!.GetValue<int>());
        }
    }

    [Fact]
    public async Task J15_PilotsAreCreatedEditedLimitedAndReinvited()
    {
        var created = (await App.PostAsync("/api/pilots", new { login = "p15", name = "Pat Quinn", profile = new { rank = "First Officer", hub = "LSGG" }, role = "pilot", permissions = Array.Empty<string>() }))!;
        var code = S(created["inviteCode"]);
        // Invite codes are two groups of five characters from A to Z and 2 to 9, joined by a dash;
        // the login comes back upper-cased.
        Assert.Matches("^[A-Z2-9]{5}-[A-Z2-9]{5}$", code);
        var id = created["pilot"]!["id"]!.GetValue<int>();
        Assert.Equal(("P15", "invited"), (S(created["pilot"]!["login"]), S(created["pilot"]!["status"])));

        // The unknown permission "bogus" is dropped, leaving only "pireps".
        var edited = (await App.PatchAsync($"/api/pilots/{id}", new { role = "staff", permissions = new[] { "pireps", "bogus" }, status = "suspended" }))!["pilot"]!;
        Assert.Equal(("staff", "pireps", "suspended"), (S(edited["role"]), S(edited["permissions"]!.AsArray().Single()), S(edited["status"])));
        // Lifting the suspension of an account never activated brings back its invitation.
        Assert.Equal("invited", S((await App.PatchAsync($"/api/pilots/{id}", new { status = "active" }))!["pilot"]!["status"]));

        var list = (await App.GetAsync("/api/pilots"))!;
        var max = list["maxPilots"]!.GetValue<int>();
        // Creates accounts until the non-suspended count reaches maxPilots, whatever earlier tests
        // created; if the limit is already reached, the loop adds none, and the next create is
        // refused with 403.
        for (var n = list["pilots"]!.AsArray().Count(p => S(p!["status"]) != "suspended"); n < max; n++)
            await App.PostAsync("/api/pilots", new { login = $"fill{n}", name = "Filler " + n });
        var (status, refused) = await App.SendAsync(HttpMethod.Post, "/api/pilots", new { login = "onemore", name = "One More" });
        Assert.Equal((403, $"License limit reached ({max} active accounts)."), (status, S(refused!["error"])));

        // Re-inviting issues a code different from the first and keeps the account in the invited
        // status.
        var again = (await App.PostAsync($"/api/pilots/{id}/invite", new { }))!;
        Assert.NotEqual(code, S(again["inviteCode"]));
        Assert.Equal("invited", S(again["pilot"]!["status"]));
    }

    [Fact]
    public async Task J16_ActivityListsTheAcceptedFlightAndItsPilot()
    {
        // Starts a scheduled flight and stops it at once, so a PIREP exists without any playback;
        // the stop reply carries the same id.
        var id = S((await App.PostAsync("/api/flights/start", new { code = "DEM101", aircraft = "A320", registration = "HB-JDB", departure = "LSGG", arrival = "LSZH" }))!["state"]);
        Assert.Equal(id, S((await App.PostAsync("/api/flights/stop"))!["state"]));
        await App.PostAsync($"/api/pireps/{id}/submit", new { });
        await App.PostAsync($"/api/pireps/{id}/review", new { decision = "accept" });

        var activity = (await App.GetAsync("/api/activity"))!;
        var line = activity["recent"]!.AsArray().Single(f => S(f!["id"]) == id)!;
        Assert.Equal(("DEM101", "Accepted", "ADMIN", "HB-JDB"), (S(line["code"]), S(line["status"]), S(line["pilotId"]), S(line["registration"])));
        var pilot = activity["pilots"]!.AsArray().Single(p => S(p!["pilotId"]) == "ADMIN")!;
        Assert.Equal("Administrator (trial)", S(pilot["pilotName"]));
        // At least one flight, since other tests also accept flights by the same trial
        // administrator.
        Assert.True(pilot["flights"]!.GetValue<int>() >= 1);
        Assert.NotNull(pilot["lastFlight"]);
    }
}

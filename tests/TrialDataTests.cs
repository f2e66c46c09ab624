/*
 * Checks the trial setup end to end. WithTrialAsync starts a LocalServer in a temporary folder on
 * a free port, creates the trial company from the example configuration, signs a ServerClient in
 * with the credentials EnsureTrial returns, runs the test body, then stops the server and removes
 * the folder. The other tests call the airport database and mission generator directly with fixed
 * inputs and a seeded random source.
 */
using PelroLin.App;
using PelroLin.Tracker.Core;
using Xunit;

namespace PelroLin.Tests;

/// <summary>
/// Trial company, airport database, missions and the trial administrator's profile,
/// through the classes the program joins for them.
/// </summary>
public class TrialDataTests
{
    /// <summary>Starts the trial server and signs in as WebServer.TrialAsync does.</summary>
    internal static async Task WithTrialAsync(Func<ServerClient, Task> body)
    {
        var dir = Directory.CreateTempSubdirectory("pelrolin-trial-").FullName;
        var local = new LocalServer(dir, AppProcess.FreePort(), _ => { });
        try
        {
            // The body runs only if the server reports it started.
            Assert.True(local.Start());
            var (company, login, password) = local.EnsureTrial(dir, LocalServer.ExampleConfig());
            var client = new ServerClient(dir);
            await client.LoginAsync(local.Url, company, login, password, null);
            await body(client);
        }
        finally
        {
            // Runs whether the body passed or threw, so no server or temporary folder outlives the
            // test.
            local.Stop();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public Task TrialSignInGivesTheDemoCompanyWithFleetAndSchedule() => WithTrialAsync(async client =>
    {
        Assert.Equal("DEMO", client.Session.Company);
        Assert.Equal("ADMIN", client.PilotLogin);
        var c = client.Company!;
        // Sorted so the check does not depend on the server's fleet order.
        Assert.Equal(new[] { "A320", "ATR 72", "H145" }, c.Fleet.Select(f => f.Name).Order());
        Assert.Contains(c.Fleet, f => f.Category == AircraftCategory.Helicopter && f.Registrations.Count > 0);
        Assert.All(c.Schedule, f => Assert.Equal("LSGG", f.Departure));
        Assert.Contains(c.Schedule, f => f.Arrival == "LSZH");
        // Saving the trial configuration back runs the server's place check on every code it names.
        await client.PutAsync("/v1/company/config", LocalServer.ExampleConfig());
    });

    [Fact]
    public Task TrialAdministratorProfileShowsFiveFlightsRequired() => WithTrialAsync(async client =>
    {
        var profile = await client.GetAsync("/v1/profile");
        Assert.Equal(5, profile!["pilot"]!["nextHubFlightsRequired"]!.GetValue<int>());
    });

    [Fact]
    public void SearchListsGenevaFirstAndACodeResolves()
    {
        // LSGG comes first among the matches for the prefix "LSG".
        Assert.Equal("LSGG", AirportDb.Search("LSG")[0].Code);
        // The lookup tolerates surrounding spaces and lower case.
        var a = AirportDb.Find(" lszh ")!;
        Assert.Equal(('L', "CH"), (a.Type, a.Country));
        Assert.Contains("Zürich", a.Name);
    }

    [Fact]
    public void MissionsAroundGenevaNameRealPlacesInRange()
    {
        var geneva = new CompanyConfig().FindPlace("LSGG")!;
        var h145 = new FleetType("H145", "EC45", AircraftCategory.Helicopter, new() { "HB-ZDA" }, "LSGG");
        // Seed 7 makes the six missions the same on every run.
        var heli = MissionGenerator.Generate("heli", geneva, "LSGG", "DEMO", h145, null, 6, new Random(7));
        Assert.Equal(6, heli.Count);
        Assert.Contains(heli, m => m.Type == "Inter-hospital transfer");
        foreach (var m in heli.Where(m => m.Via != null))
        {
            var h = AirportDb.Find(m.Via)!;
            Assert.True(MissionGenerator.IsHospital(h), h.Name);
            // Each mission stop is a hospital 1 to 65 NM from Geneva.
            Assert.InRange(Geo.DistanceNm(geneva.Latitude, geneva.Longitude, h.Latitude, h.Longitude), 1, 65);
        }

        var a320 = new FleetType("A320", "A320", AircraftCategory.Airplane, new() { "HB-JDA" }, "LSGG");
        var plane = MissionGenerator.Generate("plane", geneva, "LSGG", "DEMO", a320, "short", 6, new Random(7));
        Assert.Equal(6, plane.Count);
        foreach (var m in plane)
        {
            var a = AirportDb.Find(m.Arrival)!;
            // The arrival's type letter must be L, M or S.
            Assert.Contains(a.Type, "LMS");
            // With "short", every arrival lies 60 to 350 NM from Geneva.
            Assert.InRange(Geo.DistanceNm(geneva.Latitude, geneva.Longitude, a.Latitude, a.Longitude), 60, 350);
        }
    }
}

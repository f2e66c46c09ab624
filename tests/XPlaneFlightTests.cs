using System.Text.Json;
using PelroLin.Tracker.Core;
using Xunit;

namespace PelroLin.Tests;

/// <summary>A flight flown with X-Plane 12, here its stand-in in stubs/ playing a keyframe file
/// fast, followed by the app started as a user starts it.</summary>
public class XPlaneFlightTests
{
    [Fact]
    public async Task Circuit_at_LSGG_finishes_by_itself_with_a_complete_PIREP_that_submits()
    {
        var (app, pirep, folder) = await FlyAsync("Airplane", Path.Combine(AppProcess.RepoRoot, "stubs", "flights", "lsgg-circuit.jsonl"), []);
        using (app)
        {
            Assert.True(pirep.Complete);
            Assert.Single(pirep.Legs);
            Assert.NotNull(pirep.TakeoffUtc);
            Assert.True(Assert.Single(pirep.Landings).AtArrival);
            Assert.InRange(pirep.FlightTimeMinutes, 5, 15);
            Assert.True(pirep.BlockTimeMinutes > pirep.FlightTimeMinutes);
            Assert.InRange(pirep.FuelUsedKg ?? 0, 100, pirep.FuelBlockOffKg ?? 0);
            Assert.Equal(ConfidenceLevel.Clean, pirep.Confidence);

            // The trace holds every phase, in the order flown.
            var phases = File.ReadLines(Path.Combine(folder, "trace.jsonl"))
                .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("ph").GetString()).ToList();
            var i = 0;
            foreach (var ph in new[] { "TaxiOut", "TakeoffRoll", "Takeoff", "Climb", "Cruise", "Descent", "Approach", "LandingRoll", "TaxiIn", "Arrived" })
                Assert.True((i = phases.IndexOf(ph, i)) >= 0, ph + " missing from the trace: " + string.Join(" ", phases.Distinct()));

            var id = pirep.FlightId.ToString("N");
            var submitted = await app.PostAsync($"/api/pireps/{id}/submit", new { comment = "Circuit" });
            Assert.Equal("Pending", submitted!["status"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task Helicopter_landing_zone_is_visited_and_is_not_the_final_landing()
    {
        const double lat = 46.29385, lon = 6.15982; // where tests/heli-lz.jsonl touches down, 4 NM from LSGG
        var (app, pirep, _) = await FlyAsync("Helicopter", Path.Combine(AppProcess.RepoRoot, "tests", "heli-lz.jsonl"),
            [new { name = "Versoix", latitude = lat, longitude = lon }]);
        using (app)
        {
            Assert.True(pirep.Complete);
            Assert.True(Assert.Single(pirep.LandingZones).Visited);
            Assert.Equal(2, pirep.Landings.Count);
            Assert.Equal("Versoix", pirep.Landings[0].Stop);
            Assert.False(pirep.Landings[0].AtArrival);
            Assert.True(pirep.Landings[1].AtArrival);
            Assert.Equal(pirep.Landings[1].UtcTime, pirep.LandingUtc);
        }
    }

    /// <summary>Starts the app on the stand-in, signs in (trial), starts a charter LSGG → LSGG on the
    /// first fleet aircraft of the category, then plays the flight file and waits for the flight to end.</summary>
    private static async Task<(AppProcess App, Pirep Pirep, string Folder)> FlyAsync(string category, string flightFile, object[] zones)
    {
        var xplanePort = AppProcess.FreePort();
        var app = await AppProcess.StartAsync("--xplane", $"http://localhost:{xplanePort}", "--sim-clock");
        try
        {
            await app.PostAsync("/api/trial");
            var company = await app.GetAsync("/api/company");
            var type = company!["fleet"]!.AsArray().First(f => f!["category"]!.GetValue<string>() == category)!;
            var started = await app.PostAsync("/api/flights/start", new
            {
                charter = true, code = "TEST", aircraft = type["name"]!.GetValue<string>(),
                registration = type["registrations"]![0]!.GetValue<string>(),
                departure = "LSGG", arrival = "LSGG", landingZones = zones,
            });
            var id = started!["state"]!.GetValue<string>();

            // The stand-in starts after the flight, so the app's next connection plays it from t = 0.
            await app.PlayUntilFinishedAsync(id, xplanePort, flightFile, 60, 60);

            var file = Directory.GetFiles(Path.Combine(app.DataDir, "Vols"), "pirep.json", SearchOption.AllDirectories).Single();
            var pirep = JsonSerializer.Deserialize<Pirep>(File.ReadAllText(file), TrackerJson.Options)!;
            Assert.Equal(id, pirep.FlightId.ToString("N"));
            return (app, pirep, Path.GetDirectoryName(file)!);
        }
        catch { app.Dispose(); throw; }
    }
}

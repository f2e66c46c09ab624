/*
 * Exercises rules through their entry points: a PIREP posted to the trial server and read back as
 * its summary, LocalServer.ValidateConfig on raw JSON, the trace codec in LocalStore, and
 * FlightPlanExporter's coordinate, ident and file-name formatting. The server test borrows
 * TrialDataTests.WithTrialAsync, so it runs against a freshly started trial server with a
 * signed-in client. The other tests are plain calls with literal inputs and expected strings or
 * numbers.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.App;
using PelroLin.Tracker.Core;
using Xunit;

namespace PelroLin.Tests;

/// <summary>The rules the crew API and the company server jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Only position and vertical speed are set; rates are passed negative and come back unchanged
    /// in the summary, e.g. -120.
    /// </summary>
    private static LandingReport Touchdown(double lat, double lon, double fpm) => new() { Latitude = lat, Longitude = lon, VerticalSpeedFpm = fpm };

    [Fact]
    public Task ServerChecksGradeTheFlightAndStopLandingsLeaveTheTouchdownRate() => TrialDataTests.WithTrialAsync(async client =>
    {
        // Geneva's own database coordinates put each final touchdown exactly on LSGG, a known
        // reference for the arrival check.
        var lsgg = AirportDb.Find("LSGG")!;
        // Posts the PIREP under a "pirep" key, serialised with the tracker's JSON options, then
        // fetches it back by its id in "N" form and returns only the server-computed summary.
        async Task<JsonNode> Submit(Pirep p)
        {
            await client.PostAsync("/v1/pireps", new JsonObject { ["pirep"] = JsonSerializer.SerializeToNode(p, TrackerJson.Options) });
            return (await client.GetAsync("/v1/pireps/" + p.FlightId.ToString("N")))!["summary"]!;
        }

        // A helicopter hop with a touchdown at its LZ, then back at the base: clean, and only the
        // final touchdown counts.
        var hop = await Submit(new Pirep
        {
            Complete = true, Category = AircraftCategory.Helicopter, AircraftName = "H145", Registration = "HB-ZDA",
            DeclaredDeparture = "LSGG", DeclaredArrival = "LSGG", FlightTimeMinutes = 20, BlockTimeMinutes = 25,
            LandingZones = { new LandingZone { Name = "Versoix", Latitude = 46.29385, Longitude = 6.15982 } },
            Legs = { new FlightLeg(), new FlightLeg() },
            Landings = { Touchdown(46.29385, 6.15982, -250), Touchdown(lsgg.Latitude, lsgg.Longitude, -120) },
        });
        // No checks: the touchdown at Versoix matches a declared landing zone, and the last one
        // sits on LSGG, the declared arrival.
        Assert.Empty(hop["checks"]!.AsArray());
        Assert.Equal("Clean", hop["confidence"]!.GetValue<string>());
        // Of the two touchdowns, -250 at the zone and -120 at base, only the final one reaches the
        // landing list.
        Assert.Equal(new[] { -120 }, hop["landings"]!.AsArray().Select(l => l!.GetValue<int>()));

        // An interrupted airliner flight with an unknown registration, more flight than block time
        // and its touchdown back at Geneva instead of Zurich.
        var bad = await Submit(new Pirep
        {
            Complete = false, AircraftName = "A320", Registration = "HB-XXX", DeclaredDeparture = "LSGG", DeclaredArrival = "LSZH",
            FlightTimeMinutes = 60, BlockTimeMinutes = 50, Legs = { new FlightLeg() },
            Landings = { Touchdown(lsgg.Latitude, lsgg.Longitude, -200) },
        });
        // Checks become (level, message) pairs so whole messages match in any order.
        var checks = bad["checks"]!.AsArray().Select(c => (c!["level"]!.GetValue<string>(), c["message"]!.GetValue<string>())).ToList();
        // One check per fault built in: unknown registration, incomplete flight, 60 flight minutes
        // against 50 block, touchdown away from LSZH.
        Assert.Equal(4, checks.Count);
        Assert.Contains(("warning", "Registration HB-XXX unknown for A320."), checks);
        Assert.Contains(("warning", "Flight ended before engine shutdown."), checks);
        Assert.Contains(("critical", "Flight time exceeds block time."), checks);
        // Only the ends of this message are fixed; the distance in the middle is whatever the
        // server computes.
        Assert.Contains(checks, c => c.Item1 == "critical" && c.Item2.StartsWith("Final touchdown 1") && c.Item2.EndsWith("NM from the declared arrival (LSZH)."));
        // Two critical and two warning checks give Suspicious.
        Assert.Equal(("Suspicious", 2, 2), (bad["confidence"]!.GetValue<string>(), bad["critical"]!.GetValue<int>(), bad["warnings"]!.GetValue<int>()));
        Assert.Equal(new[] { -200 }, bad["landings"]!.AsArray().Select(l => l!.GetValue<int>()));
    });

    [Fact]
    public void ValidateConfigRefusesBadInputAndNormalisesTheRest()
    {
        // Any exception type counts as a refusal; only its message is compared.
        static string Refusal(string json) => Assert.ThrowsAny<Exception>(() => LocalServer.ValidateConfig(JsonNode.Parse(json)!.AsObject())).Message;
        // Latitude 91 is out of range; the key "lz1" is reported upper-cased.
        Assert.Equal("Invalid coordinates for LZ1.", Refusal("""{"places":{"lz1":{"latitude":91,"longitude":6}}}"""));
        Assert.Equal("Invalid category for Cub (Airplane or Helicopter).", Refusal("""{"fleet":[{"name":"Cub","category":"Glider","registrations":["HB-1"]}]}"""));
        // A whitespace-only registration counts as none.
        Assert.Equal("No registration for Cub.", Refusal("""{"fleet":[{"name":"Cub","category":"Airplane","registrations":[" "]}]}"""));
        // No fleet is given, so any aircraft the schedule names is unknown.
        Assert.Equal("Flight X1 uses an aircraft that is not in the fleet: Cub", Refusal("""{"schedule":[{"code":"X1","departure":"LSGG","arrival":"LSZH","aircraft":"Cub"}]}"""));
        Assert.Equal("Website: invalid public key (generate a new one).", Refusal("""{"publicSite":{"enabled":true,"key":"SHORT"}}"""));

        // Valid input comes back normalised: codes trimmed and upper-cased, "ec145x" cut to
        // "EC14", the negative duration raised to 0.
        var c = LocalServer.ValidateConfig(JsonNode.Parse("""
            {"places":{" hug ":{"latitude":46.19,"longitude":6.14}},
             "fleet":[{"name":"H145","icao":"ec145x","category":"Helicopter","registrations":["hb-zda"],"base":"lsgg"}],
             "schedule":[{"code":"H1","departure":"lsgg","arrival":"hug","aircraft":"H145","durationMinutes":-5}],
             "publicSite":{"enabled":true,"key":"abcdefghij0123456789","map":false}}
            """)!.AsObject());
        Assert.Equal("HUG", c["places"]!["HUG"]!["name"]!.GetValue<string>());
        Assert.Equal(("EC14", "HB-ZDA", "LSGG"), (c["fleet"]![0]!["icao"]!.GetValue<string>(), c["fleet"]![0]!["registrations"]![0]!.GetValue<string>(), c["fleet"]![0]!["base"]!.GetValue<string>()));
        Assert.Equal(("HUG", 0), (c["schedule"]![0]!["arrival"]!.GetValue<string>(), c["schedule"]![0]!["durationMinutes"]!.GetValue<int>()));
        // "flights", absent from the input, comes back true; the explicit "map": false is kept.
        Assert.Equal((true, true, false), (c["publicSite"]!["enabled"]!.GetValue<bool>(), c["publicSite"]!["flights"]!.GetValue<bool>(), c["publicSite"]!["map"]!.GetValue<bool>()));
    }

    [Fact]
    public void EncodedTraceDecodesToTheSameTimesAndPlacesAndKeepsTheLastPoint()
    {
        var start = new DateTime(2026, 5, 1, 9, 0, 0, DateTimeKind.Utc);
        var points = Enumerable.Range(0, 5000).Select(i => new TracePoint(start.AddSeconds(i * 1.5), 46.2 + i * 1e-4 + 3e-7, 6.1, 1400 + i, i, 0, 0, 0, 0, FlightPhase.Cruise)).ToList();
        var decoded = LocalStore.DecodeTrace(LocalStore.EncodeTrace(points), start).Select(o => JsonSerializer.SerializeToNode(o)!).ToList();
        // The encoder thins 5000 points to 2001.
        Assert.Equal(2001, decoded.Count);
        // The first point decodes to exactly 46.2, so the 3e-7 offset does not survive encoding.
        Assert.Equal((start, 46.2, 1400, 0), (decoded[0]["Time"]!.GetValue<DateTime>(), decoded[0]["Lat"]!.GetValue<double>(), decoded[0]["AltFt"]!.GetValue<int>(), decoded[0]["AglFt"]!.GetValue<int>()));
        Assert.Equal(start.AddSeconds(4999 * 1.5), decoded[^1]["Time"]!.GetValue<DateTime>());
        // The last point, i = 4999, is kept: 46.2 + 4999 × 1e-4 = 46.6999 and 1400 + 4999 = 6399.
        Assert.Equal((46.6999, 6399), (decoded[^1]["Lat"]!.GetValue<double>(), decoded[^1]["AltFt"]!.GetValue<int>()));
        Assert.Null(LocalStore.EncodeTrace([]));
        // Input that is not Base64 decodes to an empty list instead of throwing.
        Assert.Empty(LocalStore.DecodeTrace("not base64!", start));
    }

    [Fact]
    public void MsfsPositionsCarryRoundedSecondsAndNameHemispheres()
    {
        // 0.2387° = 14.322', leaving 19.32"; 0.109° = 6.54', leaving 32.40". Altitude defaults to
        // zero, signed with six integer digits.
        Assert.Equal("N46° 14' 19.32\",E6° 6' 32.40\",+000000.00", FlightPlanExporter.Lla(46.2387, 6.109));
        // 16.9999999° works out to 59.9996", which rounds to 60 and carries up to 17° 0' 0.00".
        Assert.Equal("S33° 56' 47.00\",W17° 0' 0.00\",+002000.00", FlightPlanExporter.Lla(-33.946389, -16.9999999, 2000));
        // 0.99999722° gives 59.99" and stays below the carry.
        Assert.Equal("N0° 30' 0.00\",E0° 59' 59.99\",-000012.50", FlightPlanExporter.Lla(0.5, 0.99999722, -12.5));
    }

    [Fact]
    public void IdentsAndFileNamesKeepOnlySafeCharacters()
    {
        // Letters are upper-cased, spaces dropped and the result cut to eight characters by
        // default.
        Assert.Equal("ROTHEROI", FlightPlanExporter.SafeIdent("Rother Oil NW"));
        // "ü" is dropped, not transliterated, leaving five letters under the limit of six.
        Assert.Equal("ZRICH", FlightPlanExporter.SafeIdent("Zürich", 6));
        // When nothing usable remains the ident falls back to "WPT".
        Assert.Equal("WPT", FlightPlanExporter.SafeIdent("-- --"));
        Assert.Equal("DEM101_LSGG-LSZH.lnmpln", FlightPlanExporter.FileName("DEM101", "LSGG", "LSZH", "lnm"));
        Assert.Equal("DEM101LSGGLSZH.fms", FlightPlanExporter.FileName("DEM 101", "LSGG", "LSZH", "xplane"));
        // The leading slash disappears; the space and question mark become underscores.
        Assert.Equal("Rescue_1__LSGG-HUG.pln", FlightPlanExporter.FileName("/Rescue 1?", "LSGG", "HUG", "msfs"));
        // A 50-character code yields a 40-character stem: the route is lost, only the extension
        // added.
        Assert.Equal(new string('A', 40) + ".pln", FlightPlanExporter.FileName(new string('A', 50), "LSGG", "HUG", "msfs"));
    }
}

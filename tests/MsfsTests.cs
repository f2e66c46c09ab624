using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.App;
using PelroLin.Tracker.Core;
using PelroLin.Tracker.Msfs;
using PelroLin.Tracker.XPlane;
using Xunit;

namespace PelroLin.Tests;

/// <summary>MSFS through the SimConnect stand-in, which reads its flight from SIMCONNECT_STANDIN_FLIGHT
/// (process-wide, so these tests share one class and run one after another).</summary>
public class MsfsTests
{
    /// <summary>
    /// The recorded flight is expected in the test output directory.
    /// </summary>
    private static readonly string SampleFlight = Path.Combine(AppContext.BaseDirectory, "msfs-h145-hop.jsonl");

    private static JsonNode State(TrackerService service) => JsonSerializer.SerializeToNode(service.GetState(), TrackerJson.Options)!;

    private static async Task<JsonNode> WaitFor(TrackerService service, Func<JsonNode, bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done(State(service)) && DateTime.UtcNow < until) await Task.Delay(200);
        return State(service);
    }

    [Fact]
    public async Task FlightOnMsfsRecordsTakeoffAndLanding()
    {
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_FLIGHT", SampleFlight);
        var data = Directory.CreateTempSubdirectory().FullName;
        var store = new LocalStore(data);
        // LZ-NORTH exists only as a company place given here, and the plan both departs from and
        // arrives at it, so the landing is judged at the arrival.
        var company = new CompanyConfig { Places = { ["LZ-NORTH"] = new Place("North pad", 46.23229, 6.1) } };
        var service = new TrackerService(store, () => company, new XPlaneOptions(), _ => { }, SimulatorChoice.Msfs);
        using var cts = new CancellationTokenSource();
        // RunAsync runs on its own task until the token is cancelled; awaiting it after Cancel
        // lets it stop before the asserts read the store.
        var run = Task.Run(() => service.RunAsync(cts.Token));

        var state = await WaitFor(service, s => s["connection"]!["connected"]!.GetValue<bool>(), 10);
        Assert.Equal("SimConnect stand-in 1.0", state["connection"]!["simulator"]!.GetValue<string>());
        var id = service.StartFlight(new FlightPlan("DEMO1", "LZ-NORTH", "LZ-NORTH", null, "H145", "HB-ZRX",
            AircraftCategory.Helicopter, false, "ADMIN", "Admin"));
        // Allows up to 100 seconds for the recording to play out and the flight to finish by
        // itself.
        state = await WaitFor(service, s => s["finishedPirepId"] is not null, 100);
        cts.Cancel();
        await run;

        Assert.Equal(id, state["finishedPirepId"]!.GetValue<string>());
        var pirep = store.Find(id)!.Pirep;
        Assert.True(pirep.Complete);
        Assert.NotNull(pirep.TakeoffUtc);
        var landing = Assert.Single(pirep.Landings);
        Assert.True(landing.AtArrival);
        Assert.Equal(-300, landing.VerticalSpeedFpm, 0);
        Assert.Equal(AircraftCategory.Helicopter, pirep.Category);
    }

    [Fact]
    public async Task AdapterConvertsSimConnectUnits()
    {
        var file = Path.GetTempFileName();
        // One sample in SimConnect units, traced to the expected values. 1000 lb of fuel is 453.59
        // kg and 2000 lb is 907.18 kg. A body speed of 100 ft/s is 59.25 kt. Pitch -5 becomes 5
        // and a touchdown velocity of 5 ft/s becomes -300 fpm. Heading -90 wraps to 270. With two
        // engines, combustion flags on 1 and 3 give 1 running.
        File.WriteAllText(file, """
            {"t":0,"PLANE LATITUDE":46.2,"FUEL TOTAL QUANTITY WEIGHT":1000,"TOTAL WEIGHT":2000,"VELOCITY BODY Z":100,"PLANE PITCH DEGREES":-5,"PLANE TOUCHDOWN NORMAL VELOCITY":5,"PLANE HEADING DEGREES TRUE":-90,"NUMBER OF ENGINES":2,"GENERAL ENG COMBUSTION:1":1,"GENERAL ENG COMBUSTION:3":1,"CATEGORY":"Airplane","ATC MODEL":"A320"}
            """);
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_FLIGHT", file);
        var warnings = new List<string>();
        var adapter = new MsfsAdapter(new MsfsOptions());
        adapter.Warning += warnings.Add;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        SimSample s = null!;
        // Takes the first sample and leaves the stream at once; the 10-second token caps the wait.
        await foreach (var sample in adapter.StreamAsync(cts.Token)) { s = sample; break; }

        Assert.Equal(453.59, s.FuelKg, 2);
        Assert.Equal(907.18, s.TotalWeightKg, 2);
        Assert.Equal(59.25, s.ForwardSpeedKt, 2);
        Assert.Equal(5, s.PitchDeg);
        Assert.Equal(-300, s.TouchdownVerticalSpeedFpm);
        Assert.Equal(270, s.HeadingTrueDeg);
        Assert.Equal(1, s.EnginesRunning);
        Assert.False(s.IsHelicopter);
        Assert.Equal("A320", s.AircraftIcao);
        Assert.Contains(warnings, w => w.Contains("STALL WARNING"));
    }

    [Fact]
    public async Task WithoutSimulatorTheStateCarriesTheAdapterError()
    {
        // With the variable cleared, the connection state is expected to carry an error containing
        // "not running" and to stay disconnected.
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_FLIGHT", null);
        var service = new TrackerService(new LocalStore(Directory.CreateTempSubdirectory().FullName), () => new CompanyConfig(),
            new XPlaneOptions(), _ => { }, SimulatorChoice.Msfs);
        using var cts = new CancellationTokenSource();
        var run = Task.Run(() => service.RunAsync(cts.Token));
        var state = await WaitFor(service, s => s["connection"]!["error"] is not null, 10);
        cts.Cancel();
        await run;
        Assert.Contains("not running", state["connection"]!["error"]!.GetValue<string>());
        Assert.False(state["connection"]!["connected"]!.GetValue<bool>());
    }
}

/*
 * The service runs a background loop that connects to a flight simulator through adapters and
 * feeds each telemetry sample to the active flight's tracker under a single lock. StartFlight
 * builds the tracker, stop chain and recorder from a flight plan. ProcessLocked then updates the
 * recorder, a downsampled ground track and a periodic autosave for each sample, and calls
 * FinishLocked once the tracker reports completion. StopFlight ends the flight the same way on
 * demand. GetState reads the same fields under the lock to build an anonymous snapshot of the
 * connection and the flight.
 */
using PelroLin.Tracker.Core;
using PelroLin.Tracker.Msfs;
using PelroLin.Tracker.XPlane;

namespace PelroLin.App;

/// <summary>
/// Pumps telemetry from the simulator into a <see cref="FlightTracker"/>, records the PIREP
/// incrementally in the store's flights folder, and
/// auto-finishes when the tracker reports completion (or at Stop Flight).
/// </summary>
public sealed class TrackerService
{
    private readonly LocalStore _store;
    private readonly Func<CompanyConfig> _company;
    private readonly XPlaneOptions _xplaneOptions;
    private readonly MsfsOptions _msfsOptions;
    private readonly SimulatorChoice _simulator;
    private readonly Action<string> _log;

    /// <summary>
    /// Guards the mutable fields below; methods whose names end in Locked assume the caller already
    /// holds it.
    /// </summary>
    private readonly object _lock = new();
    private SimSample? _lastSample;
    private bool _connected;
    private string? _lastError;
    /// <summary>
    /// This default name is shown until an adapter delivers its first sample, which replaces it
    /// with adapter.Name.
    /// </summary>
    private string _simName = "X-Plane 12";
    private FlightTracker? _tracker;
    private FlightRecorder? _recorder;
    private FlightPlan? _plan;
    /// <summary>
    /// Each entry is a [latitude, longitude] pair rounded to five decimals.
    /// </summary>
    private readonly List<double[]> _track = [];
    /// <summary>
    /// MinValue makes the first track point and the first autosave due at once, because the elapsed
    /// time is huge.
    /// </summary>
    private DateTime _lastTrackPoint = DateTime.MinValue;
    private DateTime _lastAutosave = DateTime.MinValue;
    /// <summary>
    /// Kept after a flight ends so GetState can report the last finished PIREP id; StartFlight
    /// clears it.
    /// </summary>
    private string? _lastFinishedId;

    public TrackerService(LocalStore store, Func<CompanyConfig> company, XPlaneOptions xplaneOptions,
        Action<string> log, SimulatorChoice simulator = SimulatorChoice.Auto, MsfsOptions? msfsOptions = null)
    {
        _simulator = simulator;
        _msfsOptions = msfsOptions ?? new MsfsOptions();
        _store = store;
        _company = company;
        _xplaneOptions = xplaneOptions;
        _log = log;
    }

    public bool HasActiveFlight { get { lock (_lock) return _tracker is not null; } }
    public string? ActiveFlightId { get { lock (_lock) return _tracker?.Info.FlightId.ToString("N"); } }

    /// <summary>Background loop: connect to whichever simulator is running, pump samples until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Keyed by adapter key, so each simulator's latest failure survives across passes and
        // DescribeErrors can choose between them.
        var errors = new Dictionary<string, string>();
        while (!ct.IsCancellationRequested)
        {
            // Each pass tries the adapters in order, moving on when a stream ends or throws. After
            // all have been tried the loop waits three seconds and starts again.
            foreach (var (key, factory) in Adapters())
            {
                if (ct.IsCancellationRequested) break;
                var adapter = factory();
                if (adapter is MsfsAdapter msfs)
                    msfs.Warning += w => _log("MSFS: " + w);
                try
                {
                    await foreach (var s in adapter.StreamAsync(ct))
                    {
                        lock (_lock)
                        {
                            // The log line is written only on the switch from disconnected, not
                            // for every sample.
                            if (!_connected)
                            {
                                _log($"Connected to {adapter.Name}");
                            }
                            _connected = true;
                            _simName = adapter.Name;
                            _lastError = null;
                            _lastSample = s;
                            // Without an active flight the sample is still stored for display but
                            // not processed.
                            if (_tracker is not null) ProcessLocked(s);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this service's token ends the loop; an
                    // OperationCanceledException from any other source is handled as a connection
                    // error below.
                    return;
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        if (_connected) _log("Simulator connection lost: " + ex.Message);
                        _connected = false;
                        // Simulator-specific exceptions keep their message; any other error
                        // records only its type name.
                        errors[key] = ex is XPlaneException or MsfsException ? ex.Message : ex.GetType().Name;
                        _lastError = DescribeErrors(errors);
                    }
                }
            }
            // The delay throws when cancelled, which ends the loop between passes.
            try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Adapters to try, in preference order for the chosen simulator setting.</summary>
    private IEnumerable<(string key, Func<ISimulatorAdapter> factory)> Adapters()
    {
        // With Auto, X-Plane is tried first and MSFS is added only on Windows; an explicit choice
        // yields just that adapter.
        if (_simulator is SimulatorChoice.Auto or SimulatorChoice.XPlane)
            yield return ("xplane", () => new XPlaneAdapter(_xplaneOptions));
        if (_simulator is SimulatorChoice.Msfs || (_simulator is SimulatorChoice.Auto && OperatingSystem.IsWindows()))
            yield return ("msfs", () => new MsfsAdapter(_msfsOptions));
    }

    /// <summary>
    /// Picks the status message: the chosen simulator's own error, else an MSFS error mentioning
    /// SimConnect.dll, else a platform hint. For example, Auto on Linux with a failed X-Plane
    /// attempt yields "No simulator found. Start X-Plane 12."
    /// </summary>
    private string DescribeErrors(Dictionary<string, string> errors)
    {
        if (_simulator == SimulatorChoice.XPlane && errors.TryGetValue("xplane", out var x)) return x;
        if (_simulator == SimulatorChoice.Msfs && errors.TryGetValue("msfs", out var m)) return m;
        if (errors.TryGetValue("msfs", out var mm) && mm.Contains("SimConnect.dll")) return mm;
        return OperatingSystem.IsWindows()
            ? "No simulator found. Start X-Plane 12 or Microsoft Flight Simulator 2020/2024."
            : "No simulator found. Start X-Plane 12.";
    }

    public string StartFlight(FlightPlan plan)
    {
        lock (_lock)
        {
            // Only one flight can run at a time; StopFlight or completion must clear the tracker
            // first.
            if (_tracker is not null) throw new InvalidOperationException("A flight is already in progress.");
            _tracker = new FlightTracker(new TrackerOptions { ForcedCategory = plan.Category })
            {
                DeclaredDeparture = plan.Departure,
                DeclaredArrival = plan.Arrival
            };
            var co = _company();
            // If the company config is null or lacks the arrival, no arrival point is set, and
            // FlightStateLocked has no arrival distance unless a landing zone is pending.
            var arr = co?.FindPlace(plan.Arrival);
            if (arr is not null) _tracker.ArrivalPoint = (arr.Latitude, arr.Longitude);

            // Leg chain: via (if defined) then the chosen landing zones, in planned order.
            var stops = new List<StopPoint>();
            // The last StopPoint argument separates the via stop (false) from landing zones
            // (true).
            if (co?.FindPlace(plan.Via) is { } viaPlace)
                stops.Add(new StopPoint(plan.Via, viaPlace.Latitude, viaPlace.Longitude, false));
            foreach (var z in plan.LandingZones ?? [])
                stops.Add(new StopPoint(z.Name, z.Latitude, z.Longitude, true));
            _tracker.SetStops(stops);

            var info = _tracker.Info;
            info.FlightNumber = plan.Code;
            info.IsCharter = plan.IsCharter;
            info.PilotId = plan.PilotId;
            info.PilotName = plan.PilotName;
            info.Registration = plan.Registration;
            info.AircraftName = plan.AircraftName;
            // This may still be the default name if no simulator has connected yet.
            info.Simulator = _simName;

            // The recorder's folder is created under the store's flights folder, keyed by the
            // current UTC time.
            _recorder = new FlightRecorder(_store.FlightsFolder, DateTime.UtcNow);
            _plan = plan;
            _track.Clear();
            _lastTrackPoint = DateTime.MinValue;
            _lastAutosave = DateTime.MinValue;
            _lastFinishedId = null;

            // Writing the PIREP and a Draft meta now puts the flight on disk before any sample
            // arrives.
            _recorder.SavePirep(info);
            _store.SaveMeta(_recorder.FlightFolder, new PirepMeta { Status = PirepStatus.Draft, Via = plan.Via });
            _log($"Flight {plan.Code} started ({plan.Departure} → {plan.Arrival}" +
                 (plan.LandingZones is { Count: > 0 } ? $", {plan.LandingZones.Count} LZ" : "") + ")");
            return info.FlightId.ToString("N");
        }
    }

    /// <summary>Stops the flight: finishes the PIREP and returns its id (or null if none active).</summary>
    public string? StopFlight()
    {
        // Returns null when no flight is active.
        lock (_lock) return FinishLocked();
    }

    private void ProcessLocked(SimSample s)
    {
        var t = _tracker!;
        if (string.IsNullOrEmpty(t.Info.Simulator)) t.Simulator = _simName;
        // Aircraft name and registration from the plan are captured before Process and restored
        // after it, so values from the sample fill them only when the plan left them null.
        var aircraft = t.Info.AircraftName;
        var registration = t.Info.Registration;
        t.Process(s);
        t.Info.AircraftName = aircraft ?? t.Info.AircraftName;
        t.Info.Registration = registration ?? t.Info.Registration;

        _recorder!.Consider(s, t.Phase);

        // Downsampled ground track (denser close to the ground).
        var interval = s.AltitudeAglFt < 1500 ? 2 : 5;
        // The interval is 2 s below 1500 ft AGL and 5 s above, measured on the sample clock. At
        // 800 ft a sample 3 s after the last point is added; at 3000 ft it must wait 5 s. Paused
        // or replay samples never add points.
        if (!s.Paused && !s.InReplay && (s.UtcTime - _lastTrackPoint).TotalSeconds >= interval)
        {
            _track.Add([Math.Round(s.Latitude, 5), Math.Round(s.Longitude, 5)]);
            _lastTrackPoint = s.UtcTime;
        }

        // The autosave uses the wall clock, not sample time, so it runs every 15 s while samples
        // keep arriving.
        if ((DateTime.UtcNow - _lastAutosave).TotalSeconds >= 15)
        {
            _lastAutosave = DateTime.UtcNow;
            // This is a non-final snapshot; FinishLocked saves the final one.
            _recorder.SavePirep(t.GetPirep(false));
        }

        // Finishing clears _tracker, so the check in RunAsync stops processing further samples.
        if (t.IsComplete) FinishLocked();
    }

    private string? FinishLocked()
    {
        // A second stop, or a stop with no flight, returns null and changes nothing.
        if (_tracker is null || _recorder is null) return null;
        var p = _tracker.GetPirep(true);
        // The final PIREP is saved before the recorder is disposed.
        _recorder.SavePirep(p);
        _recorder.Dispose();
        var id = p.FlightId.ToString("N");
        _log($"Flight {p.FlightNumber} ended ({(p.Complete ? "complete" : "interrupted")})");
        _tracker = null;
        _recorder = null;
        _plan = null;
        // _track is left as it is here and is cleared only by the next StartFlight.
        _lastFinishedId = id;
        return id;
    }

    /// <summary>Live state of the simulator connection and the active flight.</summary>
    public object GetState()
    {
        lock (_lock)
        {
            var connection = new
            {
                connected = _connected,
                simulator = _simName,
                error = _lastError
            };

            return new { connection, flight = _tracker is null ? null : FlightStateLocked(), finishedPirepId = _lastFinishedId };
        }
    }

    private object FlightStateLocked()
    {
        var t = _tracker!;
        var info = t.GetPirep(false);
        // The tracker's last sample is preferred; the service's latest sample covers the time
        // before the tracker has processed one.
        var s = t.LastSample ?? _lastSample;
        var plan = _plan!;
        var co = _company();
        var arr = co?.FindPlace(plan.Arrival);
        // The first unvisited landing zone is the target; otherwise the arrival place is used, and
        // with neither there is no target and no distance.
        var nextZone = info.LandingZones.FirstOrDefault(z => !z.Visited);
        object? diverted = nextZone is not null ? new { name = nextZone.Name, lat = nextZone.Latitude, lon = nextZone.Longitude, isLandingZone = true }
            : arr is not null ? new { name = plan.Arrival, lat = arr.Latitude, lon = arr.Longitude, isLandingZone = false }
            : null;
        double? dist = null;
        if (s is not null)
        {
            if (nextZone is not null) dist = Geo.DistanceNm(s.Latitude, s.Longitude, nextZone.Latitude, nextZone.Longitude);
            else if (arr is not null) dist = Geo.DistanceNm(s.Latitude, s.Longitude, arr.Latitude, arr.Longitude);
        }

        // Until the tracker has seen a sample, category comes from the plan and waiting is true.
        return new
        {
            pirepId = info.FlightId.ToString("N"),
            code = plan.Code,
            departure = plan.Departure,
            arrival = plan.Arrival,
            via = plan.Via,
            aircraftName = plan.AircraftName,
            registration = plan.Registration,
            category = t.LastSample is null ? plan.Category : t.Category,
            isCharter = plan.IsCharter,
            phase = t.Phase,
            phaseLabel = Labels.Phase(t.Phase, t.Category),
            hasTakenOff = t.HasTakenOff,
            waiting = t.LastSample is null,
            sample = s is null ? null : new
            {
                altMsl = s.AltitudeMslFt,
                altAgl = s.AltitudeAglFt,
                ias = s.IndicatedAirspeedKt,
                gs = s.GroundSpeedKt,
                vs = s.VerticalSpeedFpm,
                heading = s.HeadingTrueDeg,
                fuel = s.FuelKg,
                onGround = s.OnGround,
                paused = s.Paused,
                lat = s.Latitude,
                lon = s.Longitude
            },
            blockOffUtc = info.BlockOffUtc,
            takeoffUtc = info.TakeoffUtc,
            flightTimeMinutes = info.FlightTimeMinutes,
            fuelUsedKg = info.FuelUsedKg,
            distanceNm = info.DistanceNm,
            distanceToArrivalNm = dist,
            divertedTo = diverted,
            landingZones = info.LandingZones,
            departurePlace = co?.FindPlace(plan.Departure),
            arrivalPlace = arr,
            viaPlace = co?.FindPlace(plan.Via),
            track = Decimate(_track, 600),
            landings = info.Landings,
            legCount = info.Legs.Count,
            hoverCount = info.Hovers.Count,
            events = info.Events.Select(e => new
            {
                time = e.StartUtc,
                durationSec = e.DurationSec,
                detail = e.Detail,
                severity = e.Severity,
                type = e.Type
            }).Reverse().ToList(), // newest first
            confidence = info.Confidence
        };
    }

    /// <summary>
    /// Above max points, takes every step-th point by fractional index and appends the final point
    /// so the track ends at the latest position. For 1500 points and max 600, step is 2.5, indices
    /// run 0, 2, 5, 7, 10 and so on, giving 600 points plus the last, 601 in all.
    /// </summary>
    private static List<double[]> Decimate(List<double[]> points, int max)
    {
        // Returns a new list rather than the list passed in.
        if (points.Count <= max) return points.ToList();
        double step = (double)points.Count / max;
        var result = new List<double[]>(max + 1);
        for (double i = 0; i < points.Count; i += step) result.Add(points[(int)i]);
        result.Add(points[^1]);
        return result;
    }
}

/*
 * Turns a stream of simulator samples, fed one at a time to Process, into a flight report: phases,
 * legs, landings, bounces, hovers, events, distance, times and fuel. Each call first runs event
 * detection, then stops early on paused, replay or slew samples, and otherwise measures the
 * interval, handles ground/air transitions, confirms liftoffs once the bounce window passes, and
 * updates phase and hover. Shared state ties the steps together: _prev is the last sample seen,
 * _lastActive the last usable baseline, and pending liftoff, bounce candidate and open events
 * carry over between calls. Reaching Arrived completes the flight, closes everything and makes
 * later Process calls no-ops. GetPirep rewrites derived totals on the one Pirep instance that Info
 * also returns.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroLin.Tracker.Core;

/// <summary>
/// Motor de detección de eventos y de construcción del vuelo. No conoce la fuente de datos:
/// recibe muestras con <see cref="Process"/> y emite eventos al terminar cada tramo y al
/// descubrir cada evento.
/// </summary>
public sealed class FlightTracker
{
    private readonly TrackerOptions _options;

    /// <summary>
    /// Null until the first Process call, which uses that to seed state; otherwise the previous
    /// sample even if it was paused, in replay or slewing.
    /// </summary>
    private SimSample _prev;
    /// <summary>
    /// Baseline for distance, fuel burn and jump checks, so frames taken while inactive are never
    /// measured against.
    /// </summary>
    private SimSample _lastActive;          // última muestra con datos reales
    /// <summary>
    /// First airborne sample after leaving the ground; cleared either by ConfirmTakeoff after
    /// BounceWindowSec aloft or by touching ground again.
    /// </summary>
    private SimSample _pendingLiftoff;
    /// <summary>
    /// Last landing, when the current liftoff began within BounceWindowSec of it; touching down
    /// again before confirmation counts as a bounce of that landing.
    /// </summary>
    private LandingReport _bounceCandidate;
    /// <summary>
    /// Opened by ConfirmTakeoff and set to null by RecordLanding; landings are recorded and
    /// airborne time accrues only while it is set.
    /// </summary>
    private FlightLeg _currentLeg;
    private bool _hasTakenOff;
    /// <summary>
    /// Phase wanted by DesiredPhase but not yet applied, and the time it was first wanted, for the
    /// stability delay.
    /// </summary>
    private FlightPhase? _candidatePhase;
    private DateTime _candidateSince;
    /// <summary>
    /// First non-blank ICAO type seen; DetectEvents compares later samples against it.
    /// </summary>
    private string _initialIcao;
    private bool _crashRecorded;
    private bool _aircraftChangeRecorded;
    /// <summary>
    /// Sum of intervals whose starting sample was paused, in replay or slewing.
    /// </summary>
    private double _pausedSeconds;
    /// <summary>
    /// Only decreases between consecutive active samples are added, from block off until block on,
    /// so a refuel never reduces it.
    /// </summary>
    private double _fuelBurnedKg;
    /// <summary>
    /// End of the 1.5 s after a touchdown or bounce during which the last landing still takes peak
    /// G and the simulator touchdown VS; MinValue means no window.
    /// </summary>
    private DateTime _gWindowUntil = DateTime.MinValue;
    /// <summary>
    /// Vertical speeds from about the last 2 s of active samples, averaged by DesiredPhase to
    /// smooth phase choice.
    /// </summary>
    private readonly Queue<(DateTime Time, double VsFpm)> _vsWindow = new();
    /// <summary>
    /// Consecutive hover samples of the segment in progress.
    /// </summary>
    private readonly List<SimSample> _hoverSamples = new();
    /// <summary>
    /// Duration events still open, at most one per type; Toggle opens and closes them.
    /// </summary>
    private readonly Dictionary<FlightEventType, FlightEvent> _openEvents = new();
    private readonly Pirep _pirep = new();
    private double? _touchdownBaseline;  // VS de toque leída en la última muestra en el aire
    /// <summary>
    /// Peak rate of the time-acceleration event in progress, reset to 1 when a new one opens.
    /// </summary>
    private double _maxSimRate = 1;

    /// <summary>Paradas del vuelo (incluye las zonas de aterrizaje).</summary>
    public IReadOnlyList<StopPoint> Stops { get; private set; } = Array.Empty<StopPoint>();

    /// <summary>
    /// Replaces the stops and rebuilds the landing zones as new objects, so any Visited flags from
    /// earlier zones are dropped.
    /// </summary>
    public void SetStops(IEnumerable<StopPoint> stops)
    {
        // Enumerated once here so later distance scans don't re-enumerate the caller's sequence.
        Stops = stops.ToList();
        _pirep.LandingZones = Stops.Where(x => x.IsLandingZone)
            .Select(x => new LandingZone { Name = x.Name, Latitude = x.Latitude, Longitude = x.Longitude })
            .ToList();
    }

    /// <summary>Radio (NM) para asignar un aterrizaje a una parada o a la zona de llegada.</summary>
    public double PlaceToleranceNm => Category == AircraftCategory.Helicopter ? 0.5 : 3;

    /// <summary>Radio (NM) para dar un destino por cumplido al detenerse.</summary>
    public double ArrivalToleranceNm => Category == AircraftCategory.Helicopter ? 1 : 3;

    public FlightTracker(TrackerOptions options = null)
    {
        _options = options ?? new TrackerOptions();
    }

    public FlightPhase Phase { get; private set; } = FlightPhase.Preflight;
    public AircraftCategory Category { get; private set; } = AircraftCategory.Airplane;
    /// <summary>
    /// Set only by SetPhase on reaching Arrived.
    /// </summary>
    public bool IsComplete { get; private set; }
    public SimSample LastSample => _prev;

    /// <summary>Llegada: la zona donde debe detenerse el piloto, si se declaró destino.</summary>
    public (double Lat, double Lon)? ArrivalPoint { get; set; }

    public bool HasTakenOff => _hasTakenOff;
    public IReadOnlyList<LandingReport> Landings => _pirep.Landings;

    /// <summary>Nombre de la aplicación que reporta el vuelo.</summary>
    public string? Simulator
    {
        get => _pirep.Simulator;
        set => _pirep.Simulator = value;
    }

    /// <summary>Lugar de salida declarado al armar el tracker.</summary>
    public string? DeclaredDeparture
    {
        get => _pirep.DeclaredDeparture;
        set => _pirep.DeclaredDeparture = value;
    }

    /// <summary>Destino declarado al armar el tracker.</summary>
    public string? DeclaredArrival
    {
        get => _pirep.DeclaredArrival;
        set => _pirep.DeclaredArrival = value;
    }

    /// <summary>Datos del vuelo.</summary>
    public Pirep Info => _pirep;

    // Eventos comunes
    public event Action<FlightPhase, FlightPhase, SimSample> PhaseChanged;
    public event Action<FlightLeg> TakeoffConfirmed;
    public event Action<LandingReport> LandingRecorded;
    public event Action<FlightEvent> EventRecorded;

    public void Process(SimSample s)
    {
        // After arrival every further sample is ignored.
        if (IsComplete) return;

        // The first sample only seeds start time, aircraft data and phase; with no interval,
        // nothing is measured.
        if (_prev == null)
        {
            _pirep.TrackingStartUtc = s.UtcTime;
            _initialIcao = NullIfEmpty(s.AircraftIcao);
            UpdateAircraftInfo(s);
            Phase = InitialPhase(s);
            _prev = s;
            // An inactive first sample leaves _lastActive null, which disables distance, fuel and
            // jump checks until a real sample arrives.
            if (!s.Paused && !s.InReplay) _lastActive = s;
            return;
        }

        // Clamped to zero so a sample with an earlier timestamp never subtracts time.
        var dt = Math.Max(0, (s.UtcTime - _prev.UtcTime).TotalSeconds);
        // An interval is charged by the state of its starting sample: prev paused at 10:00:00 and
        // s active at 10:00:05 gives 5 s paused and activeDt 0.
        var wasInactive = _prev.Paused || _prev.InReplay || _prev.Slew;

        if (wasInactive)
            _pausedSeconds += dt;

        // Aircraft data and category follow the simulator until the first confirmed takeoff, then
        // stay fixed.
        if (!_hasTakenOff)
            UpdateAircraftInfo(s);

        // Runs before the inactive check below so pause, replay and slew events open on the very
        // sample that starts them.
        var discontinuity = DetectEvents(s, dt);

        if (s.Paused || s.InReplay || s.Slew)
        {
            // Sin datos útiles: no se computa distancia ni tiempos, y no se promedia la VS.
            _prev = s;
            // _lastActive is left as is, so the next active sample is measured from the last real
            // one.
            return;
        }
        var activeDt = wasInactive ? 0 : dt;  // parte activa del intervalo con esta muestra
        // A jump flagged by DetectEvents adds no distance; ground movement does add distance.
        if (!discontinuity && _lastActive != null)
            _pirep.DistanceNm += Geo.DistanceNm(_lastActive.Latitude, _lastActive.Longitude, s.Latitude, s.Longitude);

        if (!s.OnGround)
        {
            _pirep.MaxAltitudeFt = Math.Max(_pirep.MaxAltitudeFt, s.AltitudeMslFt);
            _pirep.MaxIndicatedAirspeedKt = Math.Max(_pirep.MaxIndicatedAirspeedKt, s.IndicatedAirspeedKt);
        }

        // Uses _prev, which may be an inactive sample, so a pause across a liftoff still registers
        // the change of state.
        HandleGroundAirTransition(_prev, s);

        // While a liftoff is pending, time is held back; ConfirmTakeoff then adds the whole span
        // from liftoff, so none is counted twice.
        if (!s.OnGround && _pendingLiftoff == null && _currentLeg != null)
        {
            _currentLeg.AirborneMinutes += activeDt / 60.0;
            _pirep.FlightTimeMinutes += activeDt / 60.0;
        }

        if (!s.OnGround && _pendingLiftoff != null)
        {
            var elapsed = (s.UtcTime - _pendingLiftoff.UtcTime).TotalSeconds;
            // With BounceWindowSec 5, a liftoff at 12:00:00 is confirmed by the first airborne
            // sample at or after 12:00:05.
            if (elapsed >= _options.BounceWindowSec)
                ConfirmTakeoff(_pendingLiftoff, s);
        }

        // Within the window after a touchdown or bounce, the last landing keeps the peak G and may
        // still take the simulator's touchdown VS.
        if (s.UtcTime <= _gWindowUntil && _pirep.Landings.Count > 0)
        {
            var last = _pirep.Landings[^1];
            last.MaxGForce = Math.Max(last.MaxGForce, s.GForce);
            ApplySimTouchdown(last, s);
        }

        // Block off on the first ground movement over 1.5 kt; if the aircraft leaves the ground
        // without that, ConfirmTakeoff sets it at liftoff.
        if (_pirep.BlockOffUtc == null && s.OnGround && s.GroundSpeedKt > 1.5)
            SetBlockOff(s);

        if (_pirep.BlockOffUtc != null && _pirep.BlockOnUtc == null && _lastActive != null)
            _fuelBurnedKg += Math.Max(0, _lastActive.FuelKg - s.FuelKg);

        // Trimmed to samples no more than 2 s older than this one: at t = 0, 1, 2, 3 s, only t = 0
        // is dropped.
        _vsWindow.Enqueue((s.UtcTime, s.VerticalSpeedFpm));
        while (_vsWindow.Count > 0 && (s.UtcTime - _vsWindow.Peek().Time).TotalSeconds > 2.0)
            _vsWindow.Dequeue();

        // On arrival UpdatePhase also closes events and hover, so hover tracking after it sees an
        // empty segment.
        UpdatePhase(s);
        UpdateHover(s);

        _prev = s;
        _lastActive = s;
    }

    /// <summary>Datos del vuelo con todo lo observado hasta ahora.</summary>
    /// <param name="final">True al cerrar el vuelo: cierra los eventos y el estacionario aún abiertos.</param>
    public Pirep GetPirep(bool final = false)
    {
        // Needs at least one sample, since open events are closed at the time of the last one.
        if (final && _prev != null)
        {
            foreach (var e in _openEvents.Values)
                e.EndUtc ??= _prev.UtcTime;
            _openEvents.Clear();
            if (_hoverSamples.Count > 0) CloseHoverSegment();
        }

        var p = _pirep;
        // Each call overwrites these derived fields on the same instance that Info returns.
        p.Complete = IsComplete;
        p.Category = Category;
        p.PausedMinutes = _pausedSeconds / 60.0;
        if (p.BlockOffUtc is DateTime off)
        {
            // Block time runs to block on or, while the flight is open, to the latest sample.
            var end = p.BlockOnUtc ?? _prev?.UtcTime;
            if (end != null) p.BlockTimeMinutes = (end.Value - off).TotalMinutes;
        }
        // Fuel used is reported only once block-off fuel has been captured.
        if (p.FuelBlockOffKg != null)
            p.FuelUsedKg = _fuelBurnedKg;
        // Arrival position comes from the last touchdown, not from where the aircraft stopped.
        if (p.Landings.Count > 0)
        {
            var last = p.Landings[^1];
            p.LandingUtc = last.UtcTime;
            p.ArrivalLatitude = last.Latitude;
            p.ArrivalLongitude = last.Longitude;
        }
        // Confidence follows the worst severity seen: any Critical gives Suspicious, otherwise any
        // Warning gives ToReview.
        p.Confidence = p.Events.Any(e => e.Severity == EventSeverity.Critical) ? ConfidenceLevel.Suspicious
            : p.Events.Any(e => e.Severity == EventSeverity.Warning) ? ConfidenceLevel.ToReview
            : ConfidenceLevel.Clean;
        return p;
    }

    // --- Transiciones en tierra/aire ---

    private void HandleGroundAirTransition(SimSample prev, SimSample s)
    {
        if (prev.OnGround && !s.OnGround)
        {
            _pendingLiftoff = s;

            // ¿Es un rebote tras un aterrizaje reciente o aún es carrera de despegue?
            var last = _pirep.Landings.Count > 0 ? _pirep.Landings[^1] : null;
            // Landing at 12:00:00 with a 5 s window: a liftoff at 12:00:03 is a bounce candidate,
            // one at 12:00:07 is a new takeoff attempt.
            _bounceCandidate = last != null && (s.UtcTime - last.UtcTime).TotalSeconds <= _options.BounceWindowSec
                ? last : null;
        }
        else if (!prev.OnGround && s.OnGround)
        {
            // Back on the ground before confirmation, so no landing is recorded; a hop without a
            // recent landing is simply dropped.
            if (_pendingLiftoff != null)
            {
                // Volvió a tocar tierra antes de confirmar despegue: era un rebote.
                if (_bounceCandidate != null)
                {
                    _bounceCandidate.Bounces++;
                    _bounceCandidate.MaxGForce = Math.Max(_bounceCandidate.MaxGForce, s.GForce);
                    // Reopens the G window so the bounce's touchdown load keeps feeding the same
                    // landing.
                    _gWindowUntil = s.UtcTime.AddSeconds(1.5);
                }
                _pendingLiftoff = null;
                _bounceCandidate = null;
            }
            else if (_currentLeg != null)
            {
                // Only with an open leg; a session that starts airborne has no leg, so its first
                // touchdown records nothing.
                RecordLanding(prev, s);
            }
        }
    }

    private void ConfirmTakeoff(SimSample liftoff, SimSample now)
    {
        // Departure data and block off are set only by the first takeoff; later takeoffs only add
        // legs.
        if (!_hasTakenOff)
        {
            _hasTakenOff = true;
            _pirep.TakeoffUtc = liftoff.UtcTime;
            _pirep.DepartureLatitude = liftoff.Latitude;
            _pirep.DepartureLongitude = liftoff.Longitude;
            if (_pirep.BlockOffUtc == null) SetBlockOff(liftoff);
        }

        _currentLeg = new FlightLeg
        {
            Number = _pirep.Legs.Count + 1,
            TakeoffUtc = liftoff.UtcTime,
            TakeoffLatitude = liftoff.Latitude,
            TakeoffLongitude = liftoff.Longitude
        };
        _pirep.Legs.Add(_currentLeg);

        // Adds the airborne time held back while the liftoff was pending.
        var airborneMinutes = (now.UtcTime - liftoff.UtcTime).TotalMinutes;
        _currentLeg.AirborneMinutes += airborneMinutes;
        _pirep.FlightTimeMinutes += airborneMinutes;
        _pendingLiftoff = null;
        _bounceCandidate = null;
        TakeoffConfirmed?.Invoke(_currentLeg);
    }

    private void RecordLanding(SimSample lastAirborne, SimSample touchdown)
    {
        // Descent is negative, so Math.Min keeps the steeper value: -350 and -180 fpm give -350.
        var landing = new LandingReport
        {
            Number = _pirep.Landings.Count + 1,
            UtcTime = touchdown.UtcTime,
            Latitude = touchdown.Latitude,
            Longitude = touchdown.Longitude,
            HeadingTrueDeg = touchdown.HeadingTrueDeg,
            // Se conserva el mayor descenso y la mayor carga entre la última muestra en el aire y el toque.
            VerticalSpeedFpm = Math.Min(lastAirborne.VerticalSpeedFpm, touchdown.VerticalSpeedFpm),
            MaxGForce = Math.Max(lastAirborne.GForce, touchdown.GForce),
            ForwardSpeedKt = lastAirborne.ForwardSpeedKt,
            LateralSpeedKt = lastAirborne.LateralSpeedKt,
            GroundSpeedKt = lastAirborne.GroundSpeedKt,
            IndicatedAirspeedKt = lastAirborne.IndicatedAirspeedKt,
            PitchDeg = touchdown.PitchDeg,
            RollDeg = touchdown.RollDeg
        };

        // Classified and numbered before the add, so AtArrival or Stop is already set when
        // LandingRecorded fires.
        ClassifyLanding(landing);
        _pirep.Landings.Add(landing);
        _gWindowUntil = touchdown.UtcTime.AddSeconds(1.5);

        // La velocidad vertical de toque del simulador reemplaza a la calculada; la lectura previa
        // al toque sirve para descartar un valor que aún no se actualizó.
        _touchdownBaseline = lastAirborne.TouchdownVerticalSpeedFpm;
        ApplySimTouchdown(landing, touchdown);

        // Closing the leg stops airborne time from accruing until another takeoff is confirmed.
        if (_currentLeg != null)
        {
            _currentLeg.LandingUtc = touchdown.UtcTime;
            _currentLeg.LandingLatitude = touchdown.Latitude;
            _currentLeg.LandingLongitude = touchdown.Longitude;
            _currentLeg = null;
        }

        LandingRecorded?.Invoke(landing);
    }

    /// <summary>
    /// Identifica si el aterrizaje ocurrió en la zona de llegada o en qué parada.
    /// </summary>
    private void ClassifyLanding(LandingReport landing)
    {
        // The arrival zone wins over any stop: an airplane touching down 2.5 NM from ArrivalPoint
        // (tolerance 3) is AtArrival and no stop is looked up.
        if (ArrivalPoint is (double lat, double lon) && Geo.DistanceNm(landing.Latitude, landing.Longitude, lat, lon) <= ArrivalToleranceNm)
        {
            landing.AtArrival = true;
            return;
        }

        // Nearest stop within PlaceToleranceNm: a helicopter with stops at 0.3 and 0.4 NM
        // (tolerance 0.5) gets the 0.3 NM one.
        var stop = Stops.Select(x => (Stop: x, Dist: Geo.DistanceNm(landing.Latitude, landing.Longitude, x.Latitude, x.Longitude)))
            .Where(x => x.Dist <= PlaceToleranceNm)
            .OrderBy(x => x.Dist)
            .Select(x => x.Stop)
            .FirstOrDefault();

        if (stop == null) return;

        landing.Stop = stop.Name;
        // Matched by name, so stops sharing a name mark the first zone with that name.
        var zone = _pirep.LandingZones.FirstOrDefault(z => z.Name == stop.Name);
        if (zone != null) zone.Visited = true;
    }

    /// <summary>
    /// Usa la velocidad vertical de toque del simulador si la reporta y difiere de la lectura
    /// previa al toque.
    /// </summary>
    private void ApplySimTouchdown(LandingReport landing, SimSample s)
    {
        // Once the simulator value is taken, later samples in the window leave it unchanged.
        if (landing.VerticalSpeedSource == "simulator" || s.TouchdownVerticalSpeedFpm is not { } fpm) return;

        var baseline = _touchdownBaseline;
        // A reading within 0.01 fpm of the one seen just before touchdown is taken as stale:
        // baseline -210 with -210 at touchdown is skipped, and -185 on the next sample is used.
        if (baseline != null && Math.Abs(baseline.Value - fpm) < 0.01) return;

        landing.VerticalSpeedFpm = fpm;
        landing.VerticalSpeedSource = "simulator";
    }

    private void SetBlockOff(SimSample s)
    {
        _pirep.BlockOffUtc = s.UtcTime;
        _pirep.FuelBlockOffKg = s.FuelKg;
    }

    // --- Fases ---

    private FlightPhase InitialPhase(SimSample s)
    {
        // Starting airborne gives Cruise with no pending liftoff and no leg.
        if (!s.OnGround) return FlightPhase.Cruise;
        return s.EnginesRunning == 0 && s.GroundSpeedKt < 1
            ? FlightPhase.Preflight
            : FlightPhase.TaxiOut;
    }

    private FlightPhase DesiredPhase(SimSample s)
    {
        bool heli = Category == AircraftCategory.Helicopter;

        if (s.OnGround)
        {
            if (!_hasTakenOff)
            {
                // Helicopters never get TakeoffRoll or LandingRoll; on the ground they move
                // straight between taxi phases.
                if (s.EnginesRunning == 0 && s.GroundSpeedKt < 1) return FlightPhase.Preflight;
                if (!heli && s.GroundSpeedKt > 40) return FlightPhase.TakeoffRoll;
                return FlightPhase.TaxiOut;
            }

            // Tras aterrizar: apagado detenido = llegada a la parada; si no, rodaje.
            if (_pirep.Landings.Count > 0 && s.EnginesRunning == 0 && s.GroundSpeedKt < 1)
                return Stops.Count == 0 || ArrivalPoint == null || _pirep.Landings[^1].AtArrival
                    ? FlightPhase.Arrived
                    : FlightPhase.GroundStop;

            if (!heli && s.GroundSpeedKt > 40) return FlightPhase.LandingRoll;
            return FlightPhase.TaxiIn;
        }

        // While a liftoff is pending the phase is always Takeoff.
        if (_pendingLiftoff != null) return FlightPhase.Takeoff;

        var agl = s.AltitudeAglFt;
        // Averaged over the window: -80, -150 and -130 fpm give -120.
        var avgVs = _vsWindow.Count > 0 ? _vsWindow.Average(v => v.VsFpm) : s.VerticalSpeedFpm;
        double takeoffAglFt = heli ? 300 : 1000;
        double approachAglFt = heli ? 500 : 1500;

        // Vuelo en estacionario: helicóptero casi quieto y a poca altura.
        if (heli && s.GroundSpeedKt < 10 && agl < 500) return FlightPhase.Hover;

        // Takeoff is held while below the takeoff height and not sinking faster than 200 fpm on
        // average.
        if (Phase == FlightPhase.Takeoff && agl < takeoffAglFt && avgVs > -200) return FlightPhase.Takeoff;
        // An airplane at 1200 ft AGL averaging -150 fpm is in Approach; once in it, line below
        // keeps Approach until climbing over 300 fpm or rising above the height.
        if (agl < approachAglFt && avgVs < -100) return FlightPhase.Approach;
        if (Phase == FlightPhase.Approach && agl < approachAglFt && avgVs < 300) return FlightPhase.Approach;

        if (avgVs > 300) return FlightPhase.Climb;
        if (avgVs < -300) return FlightPhase.Descent;
        return FlightPhase.Cruise;
    }

    private void UpdatePhase(SimSample s)
    {
        var desired = DesiredPhase(s);
        if (desired == Phase)
        {
            _candidatePhase = null;
            return;
        }

        // Transiciones en tierra y despegue se aplican al instante; el resto exige estabilidad.
        if (s.OnGround || desired == FlightPhase.Takeoff || IsGroundPhase(Phase))
        {
            // Leaving a ground phase is also immediate, e.g. TakeoffRoll to Takeoff.
            SetPhase(desired, s);
            return;
        }

        // A change of desired phase restarts the clock: with PhaseStabilitySec 5, Climb wanted
        // from 10:00:00 is applied at 10:00:05 unless another phase is wanted in between.
        if (_candidatePhase != desired)
        {
            _candidatePhase = desired;
            _candidateSince = s.UtcTime;
        }
        else if ((s.UtcTime - _candidateSince).TotalSeconds >= _options.PhaseStabilitySec)
        {
            SetPhase(desired, s);
        }
    }

    /// <summary>
    /// Airborne phases such as Takeoff, Climb, Hover or Approach are not in this list, so changes
    /// between them need the stability delay.
    /// </summary>
    private static bool IsGroundPhase(FlightPhase p) =>
        p is FlightPhase.Preflight or FlightPhase.TaxiOut or FlightPhase.TakeoffRoll
            or FlightPhase.TaxiIn or FlightPhase.LandingRoll or FlightPhase.GroundStop or FlightPhase.Arrived;

    private void SetPhase(FlightPhase next, SimSample s)
    {
        var previous = Phase;
        Phase = next;
        _candidatePhase = null;

        if (next == FlightPhase.Arrived)
        {
            _pirep.BlockOnUtc = s.UtcTime;
            _pirep.FuelBlockOnKg = s.FuelKg;
            // El vuelo queda completo al llegar; los datos de cierre se toman de esta muestra.
            IsComplete = true;
        }

        // Handlers run before the final closing below, so open events are still open when they are
        // called.
        PhaseChanged?.Invoke(previous, next, s);

        // Final closing of open events and any hover in progress, at the time of this arrival
        // sample: Process only stores it as _prev after the phase update.
        if (IsComplete)
        {
            _prev = s;
            GetPirep(true);
        }
    }

    // --- Hover ---

    private void UpdateHover(SimSample s)
    {
        // Stricter than the Hover phase test because it also needs |VS| under 75 fpm, so the phase
        // can be Hover with no segment recorded.
        bool inHover = Category == AircraftCategory.Helicopter && !s.OnGround &&
                       s.GroundSpeedKt < 10 && Math.Abs(s.VerticalSpeedFpm) < 75 && s.AltitudeAglFt < 500;

        if (inHover)
        {
            _hoverSamples.Add(s);
        }
        else if (_hoverSamples.Count > 0)
        {
            // Inactive samples return from Process before reaching here, so a pause does not split
            // a segment.
            CloseHoverSegment();
        }
    }

    private void CloseHoverSegment()
    {
        // A single-sample segment is dropped.
        if (_hoverSamples.Count >= 2)
        {
            var first = _hoverSamples[0];
            var last = _hoverSamples[^1];
            var durationSec = (last.UtcTime - first.UtcTime).TotalSeconds;

            if (durationSec >= _options.MinHoverSec)
            {
                // Centroid by averaging latitudes and longitudes; drift is the largest distance of
                // any sample from it.
                var cLat = _hoverSamples.Average(h => h.Latitude);
                var cLon = _hoverSamples.Average(h => h.Longitude);
                var maxDrift = _hoverSamples.Max(h => Geo.DistanceMeters(cLat, cLon, h.Latitude, h.Longitude));
                var minAgl = _hoverSamples.Min(h => h.AltitudeAglFt);
                var maxAgl = _hoverSamples.Max(h => h.AltitudeAglFt);

                _pirep.Hovers.Add(new HoverSegment
                {
                    StartUtc = first.UtcTime,
                    DurationSec = durationSec,
                    MaxDriftMeters = maxDrift,
                    HeightVariationFt = maxAgl - minAgl,
                    AverageHeightAglFt = _hoverSamples.Average(h => h.AltitudeAglFt)
                });
            }
        }

        // Cleared whether or not a segment was recorded.
        _hoverSamples.Clear();
    }

    // --- Eventos ---

    /// <summary>Detecta eventos y devuelve true si la muestra no representa un traslado normal.</summary>
    private bool DetectEvents(SimSample s, double dt)
    {
        var prev = _prev;

        // Duration events stay open while their condition holds and close on the first sample
        // where it doesn't.
        Toggle(FlightEventType.Pause, s.Paused, EventSeverity.Info, s, "Simulator paused");
        Toggle(FlightEventType.Replay, s.InReplay, EventSeverity.Warning, s, "Replay mode active");
        Toggle(FlightEventType.Slew, s.Slew, EventSeverity.Critical, s, "Slew mode active (free movement)");

        // Reset to 1 only when a new acceleration period starts: rates 4, 8, 2 in one period give
        // "up to x8".
        if (s.SimRate > 1.05) _maxSimRate = _openEvents.ContainsKey(FlightEventType.TimeAcceleration) ? _maxSimRate : 1;
        Toggle(FlightEventType.TimeAcceleration, s.SimRate > 1.05, EventSeverity.Warning, s, "");
        if (_openEvents.TryGetValue(FlightEventType.TimeAcceleration, out var accelEvent))
        {
            _maxSimRate = Math.Max(_maxSimRate, s.SimRate);
            accelEvent.Detail = $"Time acceleration, up to x{_maxSimRate.ToString("0.#", CultureInfo.InvariantCulture)}";
        }

        Toggle(FlightEventType.Overspeed, s.Overspeed && !s.OnGround, EventSeverity.Warning, s, "Overspeed");
        // Stall warnings near the ground, at or below 100 ft AGL, are not recorded.
        Toggle(FlightEventType.StallWarning, s.StallWarning && !s.OnGround && s.AltitudeAglFt > 100, EventSeverity.Warning, s, "Stall warning");

        if (s.Crashed && !_crashRecorded)
        {
            _crashRecorded = true;
            RecordPoint(FlightEventType.Crash, EventSeverity.Critical, s, "Crash detected by the simulator");
        }

        var icao = NullIfEmpty(s.AircraftIcao);
        // Recorded once, and only after block off, so swapping aircraft at the gate is allowed.
        if (!_aircraftChangeRecorded && _initialIcao != null && icao != null &&
            !string.Equals(icao, _initialIcao, StringComparison.OrdinalIgnoreCase) && _pirep.BlockOffUtc != null)
        {
            _aircraftChangeRecorded = true;
            RecordPoint(FlightEventType.AircraftChanged, EventSeverity.Critical, s, $"Aircraft changed in flight: {_initialIcao} → {icao}");
        }

        // A 25 s gap while airborne gives "No data for 25 s in flight"; gaps next to a paused
        // sample are not reported.
        if (dt > 10 && !prev.OnGround && !prev.Paused && !s.Paused)
            RecordPoint(FlightEventType.DataGap, EventSeverity.Warning, s, $"No data for {dt:0} s in flight");

        // Without an active baseline, or on an inactive sample, no jump or fuel checks run and no
        // discontinuity is reported.
        if (s.Paused || s.InReplay || s.Slew || _lastActive == null)
            return false;

        // Salto lógico de posición o altitud incompatible con la velocidad declarada.
        var prevInactive = prev.Paused || prev.InReplay || prev.Slew;
        var modeLabel = prev.Slew ? " in slew mode" : " during a pause";
        // After an inactive sample, allowed motion is one second's worth, since paused time is not
        // travel time; otherwise the interval is at least 0.05 s.
        var dtActive = prevInactive ? 1.0 : Math.Max(dt, 0.05);

        var baseline = _lastActive;
        var rate = Math.Max(1, Math.Max(baseline.SimRate, s.SimRate));
        var distanceNm = Geo.DistanceNm(baseline.Latitude, baseline.Longitude, s.Latitude, s.Longitude);
        // 120 kt over 10 s at x1 gives 0.333 NM, so the jump threshold below is 0.5 + 1.0 = 1.5
        // NM.
        var maxPlausibleNm = Math.Max(baseline.GroundSpeedKt, s.GroundSpeedKt) * dtActive / 3600.0 * rate;
        var altitudeJumpFt = Math.Abs(s.AltitudeMslFt - baseline.AltitudeMslFt);
        // 1500 fpm over 10 s gives 250 ft, so the altitude threshold is 1000 + 750 = 1750 ft.
        var maxPlausibleFt = Math.Max(Math.Abs(baseline.VerticalSpeedFpm), Math.Abs(s.VerticalSpeedFpm)) * dtActive / 60.0 * rate;

        bool discontinuity = false;
        // Position is checked first; the altitude check runs only without a position jump, so one
        // sample yields at most one Teleport.
        if (distanceNm > 0.5 + 3.0 * maxPlausibleNm)
        {
            discontinuity = true;
            RecordPoint(FlightEventType.Teleport, EventSeverity.Critical, s, $"Position jump of {distanceNm:0.0} NM" + (prevInactive ? modeLabel : ""));
        }
        else if (altitudeJumpFt > 1000 + 3.0 * maxPlausibleFt)
        {
            discontinuity = true;
            RecordPoint(FlightEventType.Teleport, EventSeverity.Critical, s, $"Altitude jump of {altitudeJumpFt:0} ft" + (prevInactive ? modeLabel : ""));
        }

        // Aumento grande de combustible estando en vuelo.
        if (!s.OnGround && !baseline.OnGround && (s.FuelKg - baseline.FuelKg) > 5.0)
            RecordPoint(FlightEventType.FuelAddedInFlight, EventSeverity.Critical, s, $"Fuel added in flight: +{(s.FuelKg - baseline.FuelKg):0} kg");

        // True makes Process skip adding distance for this sample.
        return discontinuity;
    }

    /// <summary>
    /// EventRecorded fires only when an event opens; closing just sets EndUtc.
    /// </summary>
    private void Toggle(FlightEventType type, bool active, EventSeverity severity, SimSample s, string detail)
    {
        if (active && !_openEvents.ContainsKey(type))
        {
            var ev = new FlightEvent
            {
                Type = type,
                Severity = severity,
                StartUtc = s.UtcTime,
                Detail = detail,
                Latitude = s.Latitude,
                Longitude = s.Longitude
            };
            _openEvents[type] = ev;
            _pirep.Events.Add(ev);
            EventRecorded?.Invoke(ev);
        }
        else if (!active && _openEvents.Remove(type, out var ended))
        {
            ended.EndUtc = s.UtcTime;
        }
    }

    /// <summary>
    /// A point event: start and end share the sample's time.
    /// </summary>
    private void RecordPoint(FlightEventType type, EventSeverity severity, SimSample s, string detail)
    {
        var ev = new FlightEvent
        {
            Type = type,
            Severity = severity,
            StartUtc = s.UtcTime,
            EndUtc = s.UtcTime,
            Detail = detail,
            Latitude = s.Latitude,
            Longitude = s.Longitude
        };
        _pirep.Events.Add(ev);
        EventRecorded?.Invoke(ev);
    }

    /// <summary>
    /// Blank values never overwrite known data; category is recomputed on each call.
    /// </summary>
    private void UpdateAircraftInfo(SimSample s)
    {
        var icao = NullIfEmpty(s.AircraftIcao);
        if (icao != null) _pirep.AircraftIcao = icao;
        var name = NullIfEmpty(s.AircraftName);
        if (name != null) _pirep.AircraftName = name;
        var reg = NullIfEmpty(s.Registration);
        if (reg != null) _pirep.Registration = reg;
        _initialIcao ??= NullIfEmpty(s.AircraftIcao);

        // ForcedCategory overrides detection; only IsHelicopter == true gives Helicopter, so null
        // counts as airplane.
        Category = _options.ForcedCategory ?? (s.IsHelicopter == true ? AircraftCategory.Helicopter : AircraftCategory.Airplane);
        _pirep.Category = Category;
    }

    private static string NullIfEmpty(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}

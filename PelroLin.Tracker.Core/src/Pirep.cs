/*
 * Holds the final report of a tracked session: declared plan and pilot, the aircraft actually
 * flown, UTC milestones, positions, fuel, summary figures, and lists of legs, landings, landing
 * zones, hovers and events. The two enums beside it set UI wording and how far the record is
 * trusted. Milestone, position and fuel values are nullable, so an unreached stage can be left
 * empty rather than zero.
 */
namespace PelroLin.Tracker.Core;

/// <summary>Aircraft category — drives the wording and the metrics in the UI.</summary>
public enum AircraftCategory { Airplane, Helicopter }

/// <summary>How trustworthy the recorded flight is.</summary>
public enum ConfidenceLevel { Clean, ToReview, Suspicious }

/// <summary>A leg of the session, one per takeoff.</summary>
public sealed class FlightLeg
{
    public int Number { get; init; }
    public DateTime TakeoffUtc { get; init; }
    public double TakeoffLatitude { get; init; }
    public double TakeoffLongitude { get; init; }
    /// <summary>
    /// Landing fields are nullable while takeoff fields are not, so a leg can exist between its
    /// takeoff and its landing.
    /// </summary>
    public DateTime? LandingUtc { get; set; }
    public double? LandingLatitude { get; set; }
    public double? LandingLongitude { get; set; }
    public double AirborneMinutes { get; set; }
}

/// <summary>A hover segment — particularly relevant for helicopters.</summary>
public sealed class HoverSegment
{
    public DateTime StartUtc { get; init; }
    /// <summary>
    /// Stored as a length rather than an end time, unlike FlightEvent, which derives its duration.
    /// </summary>
    public double DurationSec { get; init; }
    public double MaxDriftMeters { get; init; }
    public double HeightVariationFt { get; init; }
    public double AverageHeightAglFt { get; init; }
}

/// <summary>
/// Final report of a tracked flight.
/// </summary>
public sealed class Pirep
{
    /// <summary>
    /// Each report gets a new random identifier unless an initializer supplies one.
    /// </summary>
    public Guid FlightId { get; init; } = Guid.NewGuid();
    public bool Complete { get; set; }

    // Plan declarado / identidade
    public string? FlightNumber { get; set; }
    public bool IsCharter { get; set; }
    public string? PilotId { get; set; }
    public string? PilotName { get; set; }
    public string? DeclaredDeparture { get; set; }
    public string? DeclaredArrival { get; set; }
    /// <summary>
    /// Defaults to Airplane, the enum's zero value, when never set.
    /// </summary>
    public AircraftCategory Category { get; set; }

    // Aeronave real
    public string? AircraftIcao { get; set; }
    public string? AircraftName { get; set; }
    public string? Registration { get; set; }
    /// <summary>
    /// Empty by default, unlike the nullable aircraft identity fields above.
    /// </summary>
    public string Simulator { get; set; } = "";

    // Tempos UTC
    public DateTime TrackingStartUtc { get; set; }
    public DateTime? BlockOffUtc { get; set; }
    public DateTime? TakeoffUtc { get; set; }
    public DateTime? LandingUtc { get; set; }
    public DateTime? BlockOnUtc { get; set; }
    /// <summary>
    /// Nullable like the block milestones, while the flight and paused minutes below are plain
    /// numbers that default to zero.
    /// </summary>
    public double? BlockTimeMinutes { get; set; }
    public double FlightTimeMinutes { get; set; }
    public double PausedMinutes { get; set; }

    // Posicoes
    public double? DepartureLatitude { get; set; }
    public double? DepartureLongitude { get; set; }
    public double? ArrivalLatitude { get; set; }
    public double? ArrivalLongitude { get; set; }

    // Combustivel
    public double? FuelBlockOffKg { get; set; }
    public double? FuelBlockOnKg { get; set; }
    public double? FuelUsedKg { get; set; }

    // Resumo
    public double DistanceNm { get; set; }
    public double MaxAltitudeFt { get; set; }
    public double MaxIndicatedAirspeedKt { get; set; }
    /// <summary>
    /// Defaults to Clean, the enum's zero value, until assigned.
    /// </summary>
    public ConfidenceLevel Confidence { get; set; }
    public string? PilotComment { get; set; }

    /// <summary>
    /// Collections start empty rather than null, so items can be added without first creating the
    /// list.
    /// </summary>
    public List<FlightLeg> Legs { get; set; } = new();
    public List<LandingReport> Landings { get; set; } = new();
    public List<LandingZone> LandingZones { get; set; } = new();
    public List<HoverSegment> Hovers { get; set; } = new();
    public List<FlightEvent> Events { get; set; } = new();

    /// <summary>Tracker version that generated this flight - traceability.</summary>
    public string TrackerVersion { get; init; } = TrackerInfo.Version;
}

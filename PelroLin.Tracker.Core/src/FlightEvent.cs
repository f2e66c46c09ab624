/*
 * Describes one notable session event by type, severity, position and text, with an end time that
 * may be filled in after the event starts.
 */
namespace PelroLin.Tracker.Core;

/// <summary>Severity of a flight event.</summary>
public enum EventSeverity { Info, Warning, Critical }

/// <summary>Type of event.</summary>
public enum FlightEventType
{
    Pause,
    TimeAcceleration,
    Replay,
    Slew,
    Teleport,
    FuelAddedInFlight,
    AircraftChanged,
    Crash,
    Overspeed,
    StallWarning,
    DataGap
}

/// <summary>A notable event in the flight session.</summary>
public sealed class FlightEvent
{
    public FlightEventType Type { get; init; }
    public EventSeverity Severity { get; init; }
    public DateTime StartUtc { get; init; }
    public DateTime? EndUtc { get; set; }
    /// <summary>
    /// Zero while EndUtc is unset, and clamped to zero if the end precedes the start; 10:00:00 to
    /// 10:00:45 gives 45.
    /// </summary>
    public double DurationSec => EndUtc is { } e ? Math.Max(0, (e - StartUtc).TotalSeconds) : 0;
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string Detail { get; set; } = "";
}

namespace PelroLin.Tracker.Core;

/// <summary>
/// Tracking thresholds fixed at construction by init-only setters; any property left unset keeps
/// its default.
/// </summary>
public sealed class TrackerOptions
{
    /// <summary>Grounding windows shorter than this are treated as bounces and
    /// folded into one landing.</summary>
    public double BounceWindowSec { get; init; } = 4.0;

    /// <summary>A phase must persist this long before it is announced.</summary>
    public double PhaseStabilitySec { get; init; } = 3.0;

    /// <summary>Minimum hover duration to emit a hover leg.</summary>
    public double MinHoverSec { get; init; } = 5.0;

    /// <summary>Force a category instead of inferring it from the aircraft id.</summary>
    public AircraftCategory? ForcedCategory { get; init; }
}

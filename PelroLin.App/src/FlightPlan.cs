using PelroLin.Tracker.Core;

namespace PelroLin.App;

/// <summary>Flight plan statement.</summary>
public sealed record FlightPlan(string? Code, string? Departure, string? Arrival, string? Via,
    string AircraftName, string? Registration, AircraftCategory Category, bool IsCharter,
    string? PilotId, string? PilotName,
    IReadOnlyList<LandingZone>? LandingZones = null);

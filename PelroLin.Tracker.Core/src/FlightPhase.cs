namespace PelroLin.Tracker.Core;

/// <summary>Phase of the flight as tracked.</summary>
public enum FlightPhase
{
    /// <summary>
    /// Preflight is the default value. Inserting a member renumbers all later ones.
    /// </summary>
    Preflight,
    TaxiOut,
    TakeoffRoll,
    Takeoff,
    Climb,
    Cruise,
    Descent,
    Approach,
    Hover,
    LandingRoll,
    TaxiIn,
    Arrived,
    GroundStop
}

/*
 * Turns flight phases, confidence levels and aircraft categories into pilot-facing text, and any
 * enum value without a mapped case falls back to its own name.
 */
namespace PelroLin.Tracker.Core;

/// <summary>Phase labels as displayed to the pilot, adapted to the category.</summary>
public static class Labels
{
    /// <summary>
    /// Only TaxiOut and TaxiIn change with the category: for a helicopter, TaxiOut reads "On
    /// ground, engines running" instead of "Taxi out".
    /// </summary>
    public static string Phase(FlightPhase p, AircraftCategory c) => p switch
    {
        FlightPhase.Preflight => "Preflight",
        FlightPhase.TaxiOut => c == AircraftCategory.Helicopter ? "On ground, engines running" : "Taxi out",
        FlightPhase.TakeoffRoll => "Takeoff roll",
        FlightPhase.Takeoff => "Takeoff",
        FlightPhase.Climb => "Climb",
        FlightPhase.Cruise => "Cruise",
        FlightPhase.Descent => "Descent",
        FlightPhase.Approach => "Approach",
        FlightPhase.Hover => "Hover",
        FlightPhase.LandingRoll => "Landing roll",
        FlightPhase.TaxiIn => c == AircraftCategory.Helicopter ? "Landed, engines running" : "Taxi in",
        FlightPhase.Arrived => "Arrived, engines off",
        FlightPhase.GroundStop => "Ground stop, engines off",
        _ => p.ToString(),
    };

    public static string Confidence(ConfidenceLevel c) => c switch
    {
        ConfidenceLevel.Clean => "Clean",
        ConfidenceLevel.ToReview => "To review",
        ConfidenceLevel.Suspicious => "Suspicious",
        _ => c.ToString(),
    };

    /// <summary>
    /// Any value other than Helicopter, including an out-of-range cast, reads as Airplane.
    /// </summary>
    public static string Category(AircraftCategory c) =>
        c == AircraftCategory.Helicopter ? "Helicopter" : "Airplane";
}

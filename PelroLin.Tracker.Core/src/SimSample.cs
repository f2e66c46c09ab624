namespace PelroLin.Tracker.Core;

/// <summary>
/// One reading from the simulator, provider-agnostic, including the basic aircraft declaration.
/// </summary>
public sealed record SimSample
{
    /// <summary>
    /// Required members must appear in every object initializer or the code does not compile. Every
    /// other member falls back to its default.
    /// </summary>
    public required DateTime UtcTime { get; init; }
    public required double Latitude { get; init; }        // deg
    public required double Longitude { get; init; }        // deg
    public required double AltitudeMslFt { get; init; }
    public required double AltitudeAglFt { get; init; }
    public required double IndicatedAirspeedKt { get; init; }
    public required double GroundSpeedKt { get; init; }
    public required double HeadingTrueDeg { get; init; }
    public required double VerticalSpeedFpm { get; init; }
    public double PitchDeg { get; init; }
    public double RollDeg { get; init; }
    /// <summary>Forward ground speed (kt).</summary>
    public double ForwardSpeedKt { get; init; }
    /// <summary>Lateral ground speed (kt) — sideways drift.</summary>
    public double LateralSpeedKt { get; init; }
    /// <summary>
    /// Defaults to 1.0 so a provider that never reports it reads as normal gravity, not zero.
    /// </summary>
    public double GForce { get; init; } = 1.0;
    public required bool OnGround { get; init; }
    public required double FuelKg { get; init; }
    public double TotalWeightKg { get; init; }
    public int EnginesRunning { get; init; }
    public int EngineCount { get; init; }
    public bool ParkingBrakeSet { get; init; }
    public bool Paused { get; init; }
    public bool InReplay { get; init; }
    public bool Slew { get; init; }
    /// <summary>Most recent touchdown vertical speed (fpm, negative).</summary>
    public double? TouchdownVerticalSpeedFpm { get; init; }
    /// <summary>Simulation speed (1x = real time).</summary>
    public double SimRate { get; init; } = 1.0;
    public bool Crashed { get; init; }
    public bool Overspeed { get; init; }
    public bool StallWarning { get; init; }
    // Aircraft declaration:
    public string? AircraftIcao { get; init; }
    public string? AircraftName { get; init; }
    public string? Registration { get; init; }
    /// <summary>
    /// Null means the provider did not declare it, which is not the same as false.
    /// </summary>
    public bool? IsHelicopter { get; init; }
}

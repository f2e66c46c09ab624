namespace PelroLin.Tracker.Core;

/// <summary>A detected landing.</summary>
public sealed class LandingReport
{
    public int Number { get; init; }
    public DateTime UtcTime { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double HeadingTrueDeg { get; init; }
    /// <summary>Vertical speed at touchdown (fpm). Negative = descending.</summary>
    public double VerticalSpeedFpm { get; set; }
    /// <summary>Where the fpm came from; "tracker" by default.</summary>
    public string VerticalSpeedSource { get; set; } = "tracker";
    /// <summary>
    /// Starts at 0, unlike SimSample.GForce, which defaults to 1.0. It is settable so it can be
    /// updated after creation.
    /// </summary>
    public double MaxGForce { get; set; }
    /// <summary>Forward (longitudinal) ground speed at/after touchdown, kt - signed.</summary>
    public double ForwardSpeedKt { get; init; }
    /// <summary>Lateral (sideways) ground speed at/after touchdown, kt - signed.</summary>
    public double LateralSpeedKt { get; init; }
    /// <summary>Ground speed at/after touchdown, kt.</summary>
    public double GroundSpeedKt { get; init; }
    /// <summary>Indicated airspeed at/after touchdown, kt.</summary>
    public double IndicatedAirspeedKt { get; init; }
    public double PitchDeg { get; init; }
    public double RollDeg { get; init; }
    /// <summary>Re-touchdowns shortly after this one.</summary>
    public int Bounces { get; set; }
    /// <summary>How the aircraft came to rest after this touchdown, or null.</summary>
    public string? Stop { get; set; }
    /// <summary>True for the landing at the arrival of the flight.</summary>
    public bool AtArrival { get; set; }
}

/// <summary>A helicopter landing zone.</summary>
public sealed class LandingZone
{
    /// <summary>
    /// Name defaults to empty rather than null, and Visited starts false.
    /// </summary>
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool Visited { get; set; }
}

using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroLin.Tracker.Core;

/// <summary>
/// Shared serializer configuration. Camel-cased, null-omitted, enums as strings.
/// </summary>
public static class TrackerJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Copies every setting of Options except indentation, so each trace point stays on one line as
    /// JSON Lines requires.
    /// </summary>
    public static readonly JsonSerializerOptions Compact =
        new(Options) { WriteIndented = false };
}

/// <summary>
/// One line of the flight trace. Compact keys keep a long flight's file small.
/// </summary>
public sealed record TracePoint(
    [property: JsonPropertyName("t")]   DateTime Time,   // UTC ISO-8601
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("alt")] int AltFt,
    [property: JsonPropertyName("agl")] int AglFt,
    [property: JsonPropertyName("ias")] int Ias,
    [property: JsonPropertyName("gs")]  int Gs,
    [property: JsonPropertyName("vs")]  int Vs,
    [property: JsonPropertyName("hdg")] int Hdg,
    [property: JsonPropertyName("ph")]  FlightPhase Phase);

/// <summary>
/// Writes one flight's data to disk: a trace that records every phase change, plus the
/// PIREP. Samples are rate-limited, more finely below 1500 ft AGL.
/// </summary>
public sealed class FlightRecorder : IDisposable
{
    private readonly StreamWriter _trace;
    private FlightPhase? _lastPhase;
    private DateTime _lastWritten = DateTime.MinValue;

    public string FlightFolder { get; }

    public FlightRecorder(string rootFolder, DateTime startUtc)
    {
        // The folder is named from the start time, so a resumed flight with the same start reopens
        // and appends to the same trace.
        FlightFolder = Path.Combine(rootFolder, startUtc.ToString("yyyyMMdd-HHmmss") + "Z");
        Directory.CreateDirectory(FlightFolder);
        // Append, not Create: resuming a flight after a crash must continue
        // the existing trace, never clobber it.
        _trace = new StreamWriter(new FileStream(TracePath, FileMode.Append,
                                                 FileAccess.Write, FileShare.Read))
        { AutoFlush = true };
    }

    public string TracePath => Path.Combine(FlightFolder, "trace.jsonl");
    public string PirepPath => Path.Combine(FlightFolder, "pirep.json");
    public int PointCount { get; private set; }

    /// <summary>Consider a sample; it is written when the phase changes, when the
    /// rate-limit interval elapses, or when forced.</summary>
    public void Consider(SimSample s, FlightPhase phase, bool force = false)
    {
        // Paused, replayed or slewed samples are never written, even when forced.
        if (s.Paused || s.InReplay || s.Slew) return;

        // Seconds between samples: 2 taxiing, 15 parked, 1 airborne below 1500 ft AGL, otherwise
        // 5.
        double interval = s.OnGround ? (s.GroundSpeedKt > 1 ? 2 : 15)
                                     : (s.AltitudeAglFt < 1500 ? 1 : 5);

        // _lastPhase starts null, so the first accepted sample is always written.
        if (!force && _lastPhase == phase && (s.UtcTime - _lastWritten).TotalSeconds < interval)
            return;

        var pt = new TracePoint(
            s.UtcTime,
            Math.Round(s.Latitude, 6),
            Math.Round(s.Longitude, 6),
            (int)Math.Round(s.AltitudeMslFt),
            (int)Math.Round(s.AltitudeAglFt),
            (int)Math.Round(s.IndicatedAirspeedKt),
            (int)Math.Round(s.GroundSpeedKt),
            (int)Math.Round(s.VerticalSpeedFpm),
            (int)Math.Round(s.HeadingTrueDeg),
            phase);

        // AutoFlush hands each line to the file as it is written, so readers sharing the file see
        // points as they arrive.
        _trace.WriteLine(JsonSerializer.Serialize(pt, TrackerJson.Compact));
        // Times come from the simulator, so the interval follows sim time, not the wall clock.
        _lastWritten = s.UtcTime;
        _lastPhase = phase;
        PointCount++;
    }

    public void SavePirep(Pirep pirep)
    {
        // Write-then-rename so a crash mid-write can never leave a torn PIREP.
        var tmp = PirepPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(pirep, TrackerJson.Options));
        // Replaces any earlier PIREP for this flight in one step.
        File.Move(tmp, PirepPath, overwrite: true);
    }

    public void Dispose() => _trace.Dispose();
}

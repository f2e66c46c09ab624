// Shared by the stand-ins in stubs/ (X-Plane 12's Web API and SimConnect): reads a keyframe flight.
// Not simulator code: a file of one JSON object a line, "t" in simulator seconds plus named values.
// Numbers interpolate linearly between the keyframes that hold them, other values (strings,
// booleans, arrays) hold from their last keyframe; after the last keyframe the last state holds.
using System.Text.Json;

namespace PelroLin.Stubs;

public sealed class Keyframes
{
    private readonly Dictionary<string, List<(double T, JsonElement Value)>> _tracks = new();

    public double EndTime { get; }

    public Keyframes(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var doc = JsonDocument.Parse(line);
            var t = doc.RootElement.GetProperty("t").GetDouble();
            EndTime = Math.Max(EndTime, t);
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Name == "t") continue;
                if (!_tracks.TryGetValue(p.Name, out var track)) _tracks[p.Name] = track = new();
                track.Add((t, p.Value.Clone()));
            }
        }
        foreach (var track in _tracks.Values) track.Sort((a, b) => a.T.CompareTo(b.T));
    }

    public static Keyframes Load(string path) => new(File.ReadLines(path));

    public bool Has(string name) => _tracks.ContainsKey(name);

    /// <summary>Every name the file holds, in the order they first appear.</summary>
    public IEnumerable<string> Names => _tracks.Keys;

    /// <summary>All the values a name takes, in time order.</summary>
    public IEnumerable<JsonElement> Values(string name) => _tracks[name].Select(k => k.Value);

    /// <summary>The value of a name at time t: a number interpolated, anything else held. Null when the
    /// file never names it.</summary>
    public JsonElement? At(string name, double t)
    {
        if (!_tracks.TryGetValue(name, out var track)) return null;
        var i = track.FindLastIndex(k => k.T <= t);
        if (i < 0) return track[0].Value;
        var (t0, v0) = track[i];
        if (i + 1 >= track.Count || v0.ValueKind != JsonValueKind.Number
            || track[i + 1].Value.ValueKind != JsonValueKind.Number || track[i + 1].T <= t0) return v0;
        var (t1, v1) = track[i + 1];
        var x = v0.GetDouble() + (v1.GetDouble() - v0.GetDouble()) * (t - t0) / (t1 - t0);
        return JsonSerializer.SerializeToElement(x);
    }

    /// <summary>The value as a number: booleans give 1 or 0, a non-number or missing name gives the fallback.</summary>
    public double Number(string name, double t, double fallback = 0) => At(name, t) is { } v
        ? v.ValueKind switch { JsonValueKind.Number => v.GetDouble(), JsonValueKind.True => 1, JsonValueKind.False => 0, _ => fallback }
        : fallback;
}

using System.Globalization;
using System.IO.Compression;
using PelroLin.Tracker.Core;

namespace PelroLin.App;

/// <summary>
/// Airport database used to place the company's airports.
/// Loaded once from the embedded list data/airports.tsv.gz.
/// </summary>
public static class AirportDb
{
    /// <summary>
    /// Loaded on first use, once, even with concurrent first callers.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Airport>> All = new(Load);

    public static int Count => All.Value.Count;

    public static Airport? Find(string? code)
    {
        if (code is null) return null;
        // Keys are stored exactly as in the file; lookups trim and uppercase, so only uppercase
        // codes in the file can match.
        return All.Value.TryGetValue(code.Trim().ToUpperInvariant(), out var a) ? a : null;
    }

    /// <summary>
    /// Find the airports near a position (given radius in nautical miles), nearest
    /// first. `filter` (optional) receives each candidate of the coarse search box.
    /// </summary>
    public static List<(Airport Airport, double NauticalMiles)> Nearby(
        double lat, double lon, double maxNm, Func<Airport, bool>? filter = null)
    {
        // Bounding box in degrees: coarse filter
        var dLat = maxNm / 60.0;
        // A degree of longitude shrinks with cos(latitude); the 0.1 floor keeps the box finite
        // near the poles. Example: 30 nm at 60° gives dLat 0.5° and dLon 1.0°.
        var dLon = maxNm / (60.0 * Math.Max(0.1, Math.Cos(lat * Math.PI / 180.0)));
        // filter sees only box candidates, before the exact distance cut.
        return All.Value.Values
            .Where(a => Math.Abs(a.Latitude - lat) <= dLat && Math.Abs(a.Longitude - lon) <= dLon
                        && (filter is null || filter(a)))
            .Select(a => (Airport: a, NauticalMiles: Geo.DistanceNm(lat, lon, a.Latitude, a.Longitude)))
            .Where(x => x.NauticalMiles <= maxNm)
            .OrderBy(x => x.NauticalMiles)
            .ToList();
    }

    /// <summary>Search by code or name (2+ characters), major airports first.</summary>
    public static List<Airport> Search(string query, int max = 20)
    {
        var q = (query ?? "").Trim();
        // Queries under two characters return an empty list instead of scanning the whole table.
        if (q.Length < 2) return new List<Airport>();
        var upper = q.ToUpperInvariant();

        // Priority: code prefix, then inside the name; major first, then alphabetical
        IEnumerable<Airport> byCode = All.Value.Values
            .Where(a => a.Code.StartsWith(upper, StringComparison.Ordinal))
            .OrderBy(a => a.Code.Length).ThenBy(a => Rank(a.Type)).ThenBy(a => a.Code, StringComparer.Ordinal);
        // Excludes code-prefix matches so no airport is listed twice.
        IEnumerable<Airport> byName = All.Value.Values
            .Where(a => !a.Code.StartsWith(upper, StringComparison.Ordinal)
                        && a.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => Rank(a.Type)).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase);
        return byCode.Concat(byName).Take(max).ToList();
    }

    /// <summary>
    /// Order L, M, H, S, W; any other type ranks 9, after all of them.
    /// </summary>
    private static int Rank(char t) => "LMHSW".IndexOf(t) is var i && i >= 0 ? i : 9;

    private static Dictionary<string, Airport> Load()
    {
        var dict = new Dictionary<string, Airport>(StringComparer.Ordinal);
        using var s = typeof(AirportDb).Assembly.GetManifestResourceStream("data/airports.tsv.gz");
        // A missing resource yields an empty database: Find returns null and searches are empty,
        // nothing throws.
        if (s is null) return dict;
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var sr = new StreamReader(gz);

        // Columns: code, name, latitude, longitude, type, country (optional)
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            var t = line.Split('\t');
            // Lines with fewer than five columns or unparsable coordinates are skipped; a repeated
            // code keeps the last line.
            if (t.Length < 5) continue;
            if (!double.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(t[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            dict[t[0]] = new Airport(t[0], t[1], lat, lon, t[4].Length > 0 ? t[4][0] : '?', t.Length > 5 ? t[5] : "");
        }
        return dict;
    }
}

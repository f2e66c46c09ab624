/*
 * Each flight lives in its own folder under Root/Vols, with pirep.json for the flight, meta.json
 * for local state and trace.jsonl for timestamped points. All re-reads every folder on each call
 * and skips any folder it cannot load, and Drafts and Find filter that fresh list. SaveMeta
 * replaces meta.json through a temporary file under a lock. ReadTrace reads the trace line by line
 * and drops unreadable lines. EncodeTrace thins the points, gzips them and Base64-encodes them;
 * DecodeTrace reverses this against a caller-supplied start time.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelroLin.Tracker.Core;

namespace PelroLin.App;

/// <summary>
/// Métadonnées locales d'un PIREP : état sur le poste, commentaire du pilote
/// et dernière tentative d'envoi.
/// </summary>
public sealed class PirepMeta
{
    /// <summary>
    /// With these defaults, a flight with no meta.json counts as an unsent draft.
    /// </summary>
    public PirepStatus Status { get; set; } = PirepStatus.Draft;
    public string? Via { get; set; }
    public string? PilotComment { get; set; }
    public bool Uploaded { get; set; }
    public DateTime? SubmittedUtc { get; set; }
}

/// <summary>
/// Id is the FlightId GUID as 32 hex digits with no hyphens. It is excluded from JSON because it is
/// derived.
/// </summary>
public sealed record StoredPirep(string Folder, Pirep Pirep, PirepMeta Meta)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => Pirep.FlightId.ToString("N");
}

/// <summary>
/// Stockage autonome des vols de l'application, dossier par dossier
/// (pirep.json, trace.jsonl, meta.json).
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// Only SaveMeta takes this lock; the read methods do not.
    /// </summary>
    private readonly object _lock = new();

    public LocalStore(string root)
    {
        Root = root;
        FlightsFolder = Path.Combine(root, "Vols");
        // Creating the folder up front keeps All from failing on a first run.
        Directory.CreateDirectory(FlightsFolder);
    }

    public string Root { get; }
    public string FlightsFolder { get; }

    public List<StoredPirep> All()
    {
        var result = new List<StoredPirep>();
        foreach (var folder in Directory.EnumerateDirectories(FlightsFolder))
        {
            var stored = Load(folder);
            if (stored is not null) result.Add(stored);
        }
        // Newest flights come first, ordered by TrackingStartUtc.
        return result.OrderByDescending(s => s.Pirep.TrackingStartUtc).ToList();
    }

    /// <summary>Brouillons non soumis appartenant au pilote connecté.</summary>
    public List<StoredPirep> Drafts(string pilotLogin) =>
        All().Where(s => !s.Meta.Uploaded
                         && s.Meta.Status == PirepStatus.Draft
                         && string.Equals(s.Pirep.PilotId, pilotLogin, StringComparison.OrdinalIgnoreCase))
             .ToList();

    /// <summary>
    /// Every folder on disk is rescanned. The id must be in the hyphen-free "N" form, and the match
    /// is case-sensitive.
    /// </summary>
    public StoredPirep? Find(string id) => All().FirstOrDefault(s => s.Id == id);

    public StoredPirep? Load(string folder)
    {
        var pirepFile = Path.Combine(folder, "pirep.json");
        if (!File.Exists(pirepFile)) return null;
        try
        {
            // Only JsonException is caught; I/O errors still reach the caller.
            var pirep = JsonSerializer.Deserialize<Pirep>(File.ReadAllText(pirepFile), TrackerJson.Options);
            if (pirep is null) return null;
            var metaFile = Path.Combine(folder, "meta.json");
            // A missing meta.json, or one holding JSON null, falls back to a default draft. A
            // malformed one throws JsonException, and the whole flight is then skipped.
            var meta = File.Exists(metaFile)
                ? JsonSerializer.Deserialize<PirepMeta>(File.ReadAllText(metaFile), TrackerJson.Options) ?? new PirepMeta()
                : new PirepMeta();
            return new StoredPirep(folder, pirep, meta);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveMeta(string folder, PirepMeta meta)
    {
        lock (_lock)
        {
            var file = Path.Combine(folder, "meta.json");
            // An interrupted write leaves only the .tmp file partial; meta.json is replaced only
            // once the new content is fully written.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(meta, TrackerJson.Options));
            File.Move(temp, file, overwrite: true);
        }
    }

    /// <summary>
    /// Relit la trace horodatée depuis <c>trace.jsonl</c> ligne par ligne.
    /// Une ligne illisible est ignorée sans faire perdre le reste du vol.
    /// </summary>
    public static List<TracePoint> ReadTrace(string folder)
    {
        var file = Path.Combine(folder, "trace.jsonl");
        var points = new List<TracePoint>();
        if (!File.Exists(file)) return points;
        // FileShare.ReadWrite lets the file open even while another handle still has it open for
        // writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;
            try
            {
                // This uses the Compact options, not the Options used for pirep.json and
                // meta.json.
                var point = JsonSerializer.Deserialize<TracePoint>(line, TrackerJson.Compact);
                if (point is not null) points.Add(point);
            }
            catch (JsonException)
            {
                // ligne coupée en fin de fichier, ignorée
            }
        }
        return points;
    }

    /// <summary>
    /// Encode la trace en JSON compressé gzip puis Base64 :
    /// <c>dt</c> en secondes depuis le <c>start</c>, lat/lon (5 décimales),
    /// altitude et AGL.
    /// </summary>
    public static string? EncodeTrace(List<TracePoint> points)
    {
        // An empty trace encodes to null rather than to an empty payload.
        if (points.Count == 0) return null;
        var start = points[0].Time;

        // échantillon équilibré sur ~2000 points au maximum, en gardant le dernier
        const int MaxPoints = 2000;
        // With 5000 points the step is 2.5, giving indices 0, 2, 5, 7 and so on, 2000 rows in all,
        // up to 4997. Index 4999 is then appended below. With 2000 points or fewer the step is 1,
        // and every point is kept.
        double step = Math.Max(1d, points.Count / (double)MaxPoints);

        // Each row is [seconds since start rounded to 0.1, lat, lon, altitude, AGL]. DecodeTrace
        // reads these by position, so their order must not change.
        JsonArray Row(TracePoint p) => new(
            Math.Round((p.Time - start).TotalSeconds, 1),
            Math.Round(p.Lat, 5),
            Math.Round(p.Lon, 5),
            p.AltFt,
            p.AglFt);

        var rows = new JsonArray();
        int lastIndex = -1;
        for (double i = 0; i < points.Count; i += step)
        {
            lastIndex = (int)i;
            rows.Add(Row(points[lastIndex]));
        }
        // Thinning can end short of the final point, so it is added here.
        if (lastIndex != points.Count - 1) rows.Add(Row(points[^1]));

        using var buffer = new MemoryStream();
        // The gzip stream is disposed before ToArray so its trailer reaches the buffer; leaveOpen
        // keeps the buffer usable after that.
        using (var gzip = new GZipStream(buffer, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            var bytes = Encoding.UTF8.GetBytes(rows.ToJsonString());
            gzip.Write(bytes);
        }
        return Convert.ToBase64String(buffer.ToArray());
    }

    /// <summary>Inverse de <see cref="EncodeTrace"/> : rend une liste de points.</summary>
    public static List<object> DecodeTrace(string? base64, DateTime start)
    {
        var result = new List<object>();
        // A null or empty payload decodes to an empty list.
        if (string.IsNullOrEmpty(base64)) return result;
        try
        {
            var compressed = Convert.FromBase64String(base64);
            using var buffer = new MemoryStream(compressed);
            using var gzip = new GZipStream(buffer, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            var json = reader.ReadToEnd();
            if (JsonNode.Parse(json) is not JsonArray rows) return result;
            foreach (var row in rows.OfType<JsonArray>())
            {
                if (row.Count < 5) continue;
                // The payload stores no start time. Times are rebuilt from the start the caller
                // passes in, which must equal the first encoded point's time, or every point
                // shifts.
                result.Add(new
                {
                    Time = start.AddSeconds(row[0]!.GetValue<double>()),
                    Lat = row[1]!.GetValue<double>(),
                    Lon = row[2]!.GetValue<double>(),
                    AltFt = row[3]!.GetValue<int>(),
                    AglFt = row[4]!.GetValue<int>()
                });
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or JsonException or InvalidOperationException)
        {
            // trace corrompue : retourner simplement ce qu'on a pu lire
        }
        // After a caught error, any points already added are still returned.
        return result;
    }
}

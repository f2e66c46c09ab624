/*
 * Turns an ordered list of plan points into the text of a simulator flight-plan file in one of
 * three formats, and also finds X-Plane save folders and builds a file name. Build checks the
 * point count, picks a cruise altitude from the summed leg distance, then switches on the format
 * key to one of three string builders. The builders share helpers: X escapes XML text, F and Inv
 * format numbers, SafeIdent shortens names to alphanumeric idents, and Lla renders MSFS positions.
 * In every format the first point is the departure and the last is the arrival. The format keys in
 * Formats, Extension, Build and FileName must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace PelroLin.App;

/// <summary>
/// Writes a generated route as an importable simulator flight plan: Little Navmap
/// .lnmpln, MSFS .pln (AceXML) or X-Plane .fms.
/// </summary>
public static class FlightPlanExporter
{
    /// <summary>
    /// These keys match the cases in Extension and Build, so a new format needs a case in both
    /// switches.
    /// </summary>
    public static readonly string[] Formats = { "lnm", "msfs", "xplane" };

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the user's locale, so a German
    /// locale cannot turn 48.191667 into 48,191667.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Extension(string format) => format switch
    {
        "lnm" => ".lnmpln",
        "msfs" => ".pln",
        "xplane" => ".fms",
        _ => throw new ArgumentException("Unknown format.")
    };

    /// <summary>
    /// Passes only exactly four letters or digits; char.IsLetterOrDigit also accepts non-ASCII
    /// letters.
    /// </summary>
    public static bool LooksLikeIcao(string code) => code.Length == 4 && code.All(char.IsLetterOrDigit);

    /// <summary>Rough but sensible cruising level for the trip length.</summary>
    public static int CruiseAltitude(bool helicopter, double distanceNm)
    {
        // Helicopters get 2000 ft whatever the distance; otherwise the bands are half-open, e.g.
        // 250 nm gives 17000 and exactly 600 nm gives 35000.
        if (helicopter) return 2000;
        if (distanceNm < 120) return 9000;
        if (distanceNm < 300) return 17000;
        if (distanceNm < 600) return 25000;
        return 35000;
    }

    public static double TotalDistanceNm(IReadOnlyList<PlanPoint> pts)
    {
        double d = 0;
        // Sums each leg between consecutive points; with zero or one point the loop never runs and
        // the result is 0.
        for (int i = 1; i < pts.Count; i++)
            d += Tracker.Core.Geo.DistanceNm(pts[i - 1].Latitude, pts[i - 1].Longitude, pts[i].Latitude, pts[i].Longitude);
        return d;
    }

    /// <summary>Builds the file content for the chosen format.</summary>
    public static string Build(string format, string title, IReadOnlyList<PlanPoint> pts, bool helicopter)
    {
        // Msfs and XPlane read pts[0] and pts[^1] as separate departure and arrival, so fewer than
        // two points is rejected before any builder runs.
        if (pts.Count < 2) throw new ArgumentException("A flight plan needs a departure and an arrival.");
        var alt = CruiseAltitude(helicopter, TotalDistanceNm(pts));
        return format switch
        {
            "lnm" => LittleNavmap(pts, alt, helicopter),
            "msfs" => Msfs(title, pts, alt, helicopter),
            "xplane" => XPlane(pts, alt),
            _ => throw new ArgumentException("Unknown format.")
        };
    }

    /// <summary>
    /// SecurityElement.Escape turns &amp;, &lt;, &gt;, quotes and apostrophes into entities, so the
    /// result fits in element text and in the double-quoted id attribute.
    /// </summary>
    static string X(string s) => SecurityElement.Escape(s) ?? "";
    static string F(double v, string fmt = "0.000000") => v.ToString(fmt, Inv);

    /// <summary>
    /// A waypoint ident: letters and digits only, at most <paramref name="max"/>
    /// characters (waypoint names become this in an exported sim flight plan).
    /// </summary>
    public static string SafeIdent(string s, int max = 8)
    {
        var sb = new StringBuilder();
        // Uppercasing first lets lowercase letters pass the ASCII filter; spaces, punctuation and
        // accented letters are dropped. "Rother Oil NW" becomes ROTHEROILNW, cut to ROTHEROI at
        // max 8, and input with nothing usable becomes WPT.
        foreach (var c in s.ToUpperInvariant())
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
        var r = sb.ToString();
        return r.Length == 0 ? "WPT" : (r.Length > max ? r[..max] : r);
    }

    /// <summary>
    /// Little Navmap .lnmpln. Airports keep their ident; USER waypoints carry a
    /// sanitized ident built from their name.
    /// </summary>
    static string LittleNavmap(IReadOnlyList<PlanPoint> pts, int alt, bool heli)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<LittleNavmap xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"https://www.littlenavmap.org/schema/lnmpln.xsd\">");
        sb.AppendLine("  <Flightplan>");
        sb.AppendLine("    <Header>");
        sb.AppendLine($"      <FlightplanType>{(heli ? "VFR" : "IFR")}</FlightplanType>");
        sb.AppendLine($"      <CruisingAlt>{alt}</CruisingAlt>");
        sb.AppendLine($"      <CreationDate>{DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", Inv)}</CreationDate>");
        sb.AppendLine("      <FileVersion>1.2</FileVersion>");
        sb.AppendLine("      <ProgramName>PelroLin Crew</ProgramName>");
        sb.AppendLine("      <Documentation>https://www.littlenavmap.org/lnmpln.html</Documentation>");
        sb.AppendLine("    </Header>");
        sb.AppendLine("    <Waypoints>");
        foreach (var p in pts)
        {
            sb.AppendLine("      <Waypoint>");
            sb.AppendLine($"        <Name>{X(p.Name)}</Name>");
            // Airport idents are only escaped; other points get SafeIdent of their Ident, capped
            // at 8.
            sb.AppendLine($"        <Ident>{X(p.IsAirport ? p.Ident : SafeIdent(p.Ident, 8))}</Ident>");
            sb.AppendLine($"        <Type>{(p.IsAirport ? "AIRPORT" : "USER")}</Type>");
            // Every waypoint gets Alt 0.00; the cruise level appears only in the header.
            sb.AppendLine($"        <Pos Lon=\"{F(p.Longitude)}\" Lat=\"{F(p.Latitude)}\" Alt=\"0.00\"/>");
            sb.AppendLine("      </Waypoint>");
        }
        sb.AppendLine("    </Waypoints>");
        sb.AppendLine("  </Flightplan>");
        sb.AppendLine("</LittleNavmap>");
        return sb.ToString();
    }

    /// <summary>
    /// WORLDPOSITION "lat,lon,alt" for MSFS files — format
    /// N48° 11' 31.00",E16° 58' 18.00",+000000.00 (DMS to two decimals).
    /// </summary>
    public static string Lla(double lat, double lon, double altFt = 0)
    {
        // Example: 48.191944 gives d 48, rem 11.51664, m 11 and s about 30.998, printed as N48°
        // 11' 31.00".
        static string Dms(double v, char pos, char neg)
        {
            char hemi = v >= 0 ? pos : neg;
            v = Math.Abs(v);
            int d = (int)Math.Floor(v);
            double rem = (v - d) * 60;
            int m = (int)Math.Floor(rem);
            double s = (rem - m) * 60;
            // Seconds that would print as 60.00 carry into the minute, and 60 minutes carry into
            // the degree; without this, 59.997 s would print as 60.00.
            if (s >= 59.995) { s = 0; m++; }
            if (m >= 60) { m = 0; d++; }
            return string.Create(Inv, $"{hemi}{d}° {m}' {s:0.00}\"");
        }
        // The altitude always has a sign and six integer digits, so 2000 ft becomes +002000.00.
        return Dms(lat, 'N', 'S') + "," + Dms(lon, 'E', 'W') + "," +
               (altFt >= 0 ? "+" : "-") + Math.Abs(altFt).ToString("000000.00", Inv);
    }

    static string Msfs(string title, IReadOnlyList<PlanPoint> pts, int alt, bool heli)
    {
        var d = pts[0];
        var a = pts[^1];
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<SimBase.Document Type=\"AceXML\" version=\"1,0\">");
        sb.AppendLine("    <Descr>AceXML Document</Descr>");
        sb.AppendLine("    <FlightPlan.FlightPlan>");
        sb.AppendLine($"        <Title>{X(title)}</Title>");
        sb.AppendLine($"        <FPType>{(heli ? "VFR" : "IFR")}</FPType>");
        sb.AppendLine("        <RouteType>Direct</RouteType>");
        sb.AppendLine($"        <CruisingAlt>{alt}</CruisingAlt>");
        sb.AppendLine($"        <DepartureID>{X(d.IsAirport ? d.Ident : SafeIdent(d.Ident, 8))}</DepartureID>");
        sb.AppendLine($"        <DepartureLLA>{Lla(d.Latitude, d.Longitude)}</DepartureLLA>");
        sb.AppendLine($"        <DestinationID>{X(a.IsAirport ? a.Ident : SafeIdent(a.Ident, 8))}</DestinationID>");
        sb.AppendLine($"        <DestinationLLA>{Lla(a.Latitude, a.Longitude)}</DestinationLLA>");
        // The description joins the raw idents with no SafeIdent step, only XML escaping.
        sb.AppendLine($"        <Descr>{X(string.Join(", ", pts.Select(p => p.Ident)))}</Descr>");
        sb.AppendLine($"        <DepartureName>{X(d.Name)}</DepartureName>");
        sb.AppendLine($"        <DestinationName>{X(a.Name)}</DestinationName>");
        sb.AppendLine("        <AppVersion>");
        sb.AppendLine("            <AppVersionMajor>11</AppVersionMajor>");
        sb.AppendLine("            <AppVersionBuild>282174</AppVersionBuild>");
        sb.AppendLine("        </AppVersion>");
        // ATCWaypoint ids must be unique, letters/digits only — a waypoint name like
        // "Rother Oil NW" would otherwise build a malformed AceXML file.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in pts)
        {
            // Non-airport ids are capped at 6 characters. When Add returns false, each retry
            // builds from the original base, so two ROTHER points give ROTHER and ROTHE2, and
            // repeated WPT gives WPT, WPT2, WPT3.
            var baseId = p.IsAirport ? p.Ident : SafeIdent(p.Ident, 6);
            var id = baseId;
            for (int n = 2; !seenIds.Add(id); n++)
                id = SafeIdent(baseId, 5) + n;   // collision: a unique trimmed id
            sb.AppendLine($"        <ATCWaypoint id=\"{X(id)}\">");
            sb.AppendLine($"            <ATCWaypointType>{(p.IsAirport ? "Airport" : "User")}</ATCWaypointType>");
            // Points equal to the first or last point sit at altitude 0; all others are placed at
            // the cruise altitude.
            sb.AppendLine($"            <WorldPosition>{Lla(p.Latitude, p.Longitude, (p == d || p == a) ? 0 : alt)}</WorldPosition>");
            // Only airports get an ICAO block; its embedded \n line breaks keep the nesting
            // readable.
            if (p.IsAirport) sb.AppendLine($"            <ICAO>\n                <ICAOIdent>{X(p.Ident)}</ICAOIdent>\n            </ICAO>");
            sb.AppendLine("        </ATCWaypoint>");
        }
        sb.AppendLine("    </FlightPlan.FlightPlan>");
        sb.AppendLine("</SimBase.Document>");
        return sb.ToString();
    }

    static string XPlane(IReadOnlyList<PlanPoint> pts, int alt)
    {
        var d = pts[0];
        var a = pts[^1];
        var sb = new StringBuilder();
        // Lines end in a bare \n rather than Environment.NewLine, so the output is the same on
        // every OS.
        sb.Append("I\n1100 Version\n");
        // Cycle written as YYMM of the current date.
        sb.Append(string.Create(Inv, $"CYCLE {DateTime.UtcNow:yyMM}\n"));
        // Airport endpoints are written as ADEP/ADES with their ident unchanged; any other
        // endpoint uses DEP/DES with a sanitized ident.
        sb.Append(d.IsAirport ? $"ADEP {d.Ident}\n" : $"DEP {SafeIdent(d.Ident, 8)}\n");
        sb.Append(a.IsAirport ? $"ADES {a.Ident}\n" : $"DES {SafeIdent(a.Ident, 8)}\n");
        // NUMENR counts every point, endpoints included, matching the rows the loop writes.
        sb.Append(string.Create(Inv, $"NUMENR {pts.Count}\n"));
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var first = i == 0;
            var last = i == pts.Count - 1;
            int row = p.IsAirport ? 1 : 28;
            var ident = p.IsAirport ? p.Ident : SafeIdent(p.Ident, 8);
            // Only an airport in first or last position gets ADEP/ADES; airports mid-route and
            // non-airport endpoints are written as DRCT.
            var kind = p.IsAirport && first ? "ADEP" : p.IsAirport && last ? "ADES" : "DRCT";
            // Endpoints get altitude 0 and every other row gets the cruise altitude, written with
            // six decimals like the coordinates.
            int wpAlt = (first || last) ? 0 : alt;
            sb.Append(string.Create(Inv, $"{row} {ident} {kind} {wpAlt:0.000000} {p.Latitude:0.000000} {p.Longitude:0.000000}\n"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// X-Plane "Output/FMS plans" folders of the installs listed in
    /// x-plane_install_12.txt / _11.txt under %LOCALAPPDATA%.
    /// </summary>
    public static List<string> XPlaneFmsFolders()
    {
        var list = new List<string>();
        try
        {
            // The version 12 list is read before the 11 list; each non-blank line is treated as an
            // install root.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var ver in new[] { "12", "11" })
            {
                var logs = Path.Combine(appData, "x-plane_install_" + ver + ".txt");
                if (!File.Exists(logs)) continue;
                foreach (var line in File.ReadAllLines(logs))
                {
                    var root = line.Trim();
                    if (root.Length == 0) continue;
                    var fms = Path.Combine(root, "Output", "FMS plans");
                    // A folder is added only if it exists on disk and is not already listed,
                    // ignoring case.
                    if (Directory.Exists(fms) && !list.Contains(fms, StringComparer.OrdinalIgnoreCase))
                        list.Add(fms);
                }
            }
        }
        catch { /* unreadable install list → no folders found */ }
        // An exception while reading stops the search, but folders found before it stay in the
        // list.
        return list;
    }

    /// <summary>Returns a file name safe for the given simulator format.</summary>
    public static string FileName(string code, string dep, string arr, string format)
    {
        var raw = $"{code}_{dep}-{arr}";
        // Every character other than a letter, digit, '-' or '_' becomes '_', then outer
        // underscores are trimmed; code "PL 12", EGLL, LOWW gives PL_12_EGLL-LOWW.
        var clean = new string(raw.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()).Trim('_');
        if (clean.Length == 0) clean = "FlightPlan";
        // For X-Plane the separators are removed as well, so the example becomes PL1EGLLLOWW with
        // its 2 kept: PL12EGLLLOWW.
        if (format == "xplane") clean = clean.Replace("_", "").Replace("-", ""); // continuous name for X-Plane
        // The name is cut to 40 characters before the extension is added; Extension throws for an
        // unknown format after the name is built.
        return (clean.Length > 40 ? clean[..40] : clean) + Extension(format);
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using PelroLin.Tracker.Core;

namespace PelroLin.App;

/// <summary>
/// Configuration of a virtual airline: company name, code, fleet,
/// places, schedule, charter rules.
/// </summary>
public sealed class CompanyConfig
{
    /// <summary>Optional public site.</summary>
    public PublicSite? PublicSite { get; set; }

    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>Named places known to the dispatch: key = uppercase name or code.</summary>
    public Dictionary<string, Place> Places { get; set; } = new();
    public List<FleetType> Fleet { get; set; } = new();
    public List<ScheduledFlight> Schedule { get; set; } = new();
    /// <summary>Rules applied in charter mode.</summary>
    public List<string> CharterRules { get; set; } = new();

    /// <summary>Known place: the alias list first, then the AIRPORT DATABASE (by ICAO code).</summary>
    public Place? FindPlace(string code)
    {
        // Null or blank codes return null before either lookup.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Aliases win over the airport database for the same code; alias keys must be stored
        // uppercase to match.
        if (Places.TryGetValue(code.Trim().ToUpperInvariant(), out var p)) return p;
        var a = AirportDb.Find(code);
        // A database hit becomes a Place named after the airport; null when neither source knows
        // the code.
        return a is null ? null : new Place(a.Name, a.Latitude, a.Longitude);
    }
}

/// <summary>Named place: coordinates in decimal degrees.</summary>
public sealed record Place(string Name, double Latitude, double Longitude);

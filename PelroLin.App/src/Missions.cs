/*
 * Builds randomized flight missions around a base: helicopter emergency (HEMS) sorties,
 * inter-hospital transfers, or fixed-wing flights within a distance band. Generate picks a builder
 * per attempt and each builder queries AirportDb around the base. Distances come from Geo, and a
 * block time comes from the shared Minutes helper. Builders return null when no suitable airports
 * exist, and Generate skips those attempts. The Random instance is threaded through every call, so
 * passing a seeded one makes a whole batch reproducible.
 */
using PelroLin.Tracker.Core;

namespace PelroLin.App;

public sealed record MissionLz(string Name, double Latitude, double Longitude);

public sealed record Mission(string Id,string Kind,string Type,string Code,string Departure,string DepartureName,string Arrival,string ArrivalName,
    string? Via,string? ViaName,double? ViaLatitude,double? ViaLongitude,MissionLz? Lz,double DistanceNm,int Minutes,string LoadLabel,string Load,string Briefing);

public static class MissionGenerator
{
    /// <summary>
    /// Matched as case-insensitive substrings of the name, so short entries like "chu" also match
    /// inside longer words.
    /// </summary>
    private static readonly string[] HospitalWords = {"hospital","hôpital","hopital","spital","ospedale","klinik","clinic","clinique","medical","kranken","chu","chuv","hug","insel","universit","santé","health","infirmary","hospitalier"};

    /// <summary>
    /// A heliport counts as a hospital only if its type is 'H' and its name contains one of the
    /// words above.
    /// </summary>
    public static bool IsHospital(Airport a) => a.Type == 'H' && HospitalWords.Any(w => a.Name.Contains(w, StringComparison.OrdinalIgnoreCase));

    public static List<Mission> Generate(string kind, Place basePlace, string baseCode, string companyCode, FleetType aircraft, string? range, int count, Random? random = null)
    {
        var rnd = random ?? new Random();
        var missions = new List<Mission>();
        // Allows at most count * 4 attempts, because builders can return null or duplicates; for
        // count 5 that is 20 tries, and fewer than count missions may come back.
        for (var i = 0; i < count * 4 && missions.Count < count; i++)
        {
            // For kind "heli", about one attempt in four tries a transfer; any other kind produces
            // airplane missions.
            Mission? m = kind == "heli"
                ? rnd.NextDouble() < 0.25 ? Transfer(rnd, basePlace, baseCode, companyCode, aircraft) : Hems(rnd, basePlace, baseCode, companyCode, aircraft)
                : Airplane(rnd, basePlace, baseCode, companyCode, aircraft, range);
            // Duplicate flight codes are dropped; codes are the company code plus 100–999, so at
            // most 900 distinct missions exist per company code.
            if (m != null && missions.All(x => x.Code != m.Code)) missions.Add(m);
        }
        return missions;
    }

    private static string NewCode(Random rnd, string companyCode) => $"{companyCode}{rnd.Next(100, 1000)}";

    /// <summary>
    /// Cruise time in minutes plus fixed ground time, e.g. 60 NM at 120 kt with 20 ground minutes
    /// gives 30 + 20 = 50.
    /// </summary>
    private static int Minutes(double nm, double kt, int groundMinutes) => (int)Math.Round(nm / kt * 60) + groundMinutes;

    private static Mission? Hems(Random rnd, Place b, string baseCode, string companyCode, FleetType ac)
    {
        var (type, load, sites) = HemsTypes[rnd.Next(HemsTypes.Length)];
        // The scene lies 4 to 25 NM from base on a random bearing.
        var distance = 4 + rnd.NextDouble() * 21;
        var bearing = rnd.NextDouble() * 360;
        var (lat, lon) = Destination(b.Latitude, b.Longitude, distance, bearing);
        // Prefers a named hospital within 40 NM of the scene, skipping one within 0.5 NM that
        // would be the scene itself.
        var via = AirportDb.Nearby(lat, lon, 40, IsHospital).FirstOrDefault(h => h.NauticalMiles > 0.5);
        // Falls back to any heliport within 30 NM when no named hospital is found.
        if (via.Airport == null) via = AirportDb.Nearby(lat, lon, 30, a => a.Type == 'H').FirstOrDefault(h => h.NauticalMiles > 0.5);
        var airport = via.Airport;
        // A hospital within 1 NM of base is treated as the base, so the mission becomes
        // scene-and-return.
        if (airport != null && Geo.DistanceNm(airport.Latitude, airport.Longitude, b.Latitude, b.Longitude) < 1) airport = null;
        // Without a hospital the route is base–scene–base, i.e. twice the outbound distance;
        // otherwise scene-to-hospital plus hospital-to-base is added.
        var total = distance + (airport == null ? distance : via.NauticalMiles + Geo.DistanceNm(airport.Latitude, airport.Longitude, b.Latitude, b.Longitude));
        var site = sites[rnd.Next(sites.Length)];
        var briefing = $"{type}. {site} Fly from {baseCode} to the scene ({distance:0} NM), land at the LZ, " +
            (airport == null ? "then return to base." : $"transport the patient to {airport.Name} ({airport.Code}), then return to {baseCode}.") +
            " Engines may be shut down at the LZ; only the landing back at base ends the flight.";
        return new Mission(Guid.NewGuid().ToString("N"), "heli", type, NewCode(rnd, companyCode), baseCode, b.Name, baseCode, b.Name,
            airport?.Code, airport?.Name, airport?.Latitude, airport?.Longitude, new MissionLz(load, Math.Round(lat, 5), Math.Round(lon, 5)),
            Math.Round(total, 1), Minutes(total, 120, 20), "Patient", "1", briefing);
    }

    private static Mission? Transfer(Random rnd, Place b, string baseCode, string companyCode, FleetType ac)
    {
        // Transfers need at least two hospitals within 60 NM, each at least 2 NM from base.
        var local = AirportDb.Nearby(b.Latitude, b.Longitude, 60, IsHospital).Where(x => x.NauticalMiles >= 2).ToList();
        if (local.Count < 2) return null;
        var from = local[rnd.Next(local.Count)].Airport;
        // The destination must be a different hospital at least 5 NM from the pickup; ordering by
        // random keys shuffles the candidates.
        var to = local.Select(x => x.Airport).Where(x => x.Code != from.Code && Geo.DistanceNm(x.Latitude, x.Longitude, from.Latitude, from.Longitude) >= 5)
            .OrderBy(_ => rnd.Next()).FirstOrDefault();
        if (to == null) return null;
        var d1 = Geo.DistanceNm(b.Latitude, b.Longitude, from.Latitude, from.Longitude);
        var d2 = Geo.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        var d3 = Geo.DistanceNm(to.Latitude, to.Longitude, b.Latitude, b.Longitude);
        var briefing = $"Inter-hospital transfer. Pick up the patient at {from.Name} ({from.Code}), fly them to {to.Name} ({to.Code}) " +
            $"for specialised care, then return to {baseCode}. Medical crew on board.";
        return new Mission(Guid.NewGuid().ToString("N"), "heli", "Inter-hospital transfer", NewCode(rnd, companyCode), baseCode, b.Name, baseCode, b.Name,
            to.Code, to.Name, to.Latitude, to.Longitude, new MissionLz((from.Name + " (pickup)").Length > 40 ? from.Code + " pickup" : from.Name + " (pickup)", from.Latitude, from.Longitude),
            Math.Round(d1 + d2 + d3, 1), Minutes(d1 + d2 + d3, 120, 25), "Patient", "1", briefing);
    }

    private static Mission? Airplane(Random rnd, Place b, string baseCode, string companyCode, FleetType ac, string? range)
    {
        // A null or unrecognised range falls back to the medium band of 350–1200 NM.
        var (min, max) = range switch { "short" => (60.0, 350.0), "long" => (1200.0, 3500.0), _ => (350.0, 1200.0) };
        // Aircraft whose ICAO code starts with a listed turboprop prefix cruise at 270 kt; all
        // others, including a null code, use 440 kt.
        var cruise = Turboprops.Any(t => (ac.Icao ?? "").StartsWith(t, StringComparison.OrdinalIgnoreCase)) ? 270 : 440;
        var types = new[] { ("Scheduled passenger", "Passengers"), ("Cargo", "Cargo (kg)"), ("Air ambulance", "Patient"), ("Business charter", "Passengers") };
        var (type, load) = types[rnd.Next(types.Length)];
        // Business charters may also use type 'S' airports; the other mission types need type 'L'
        // or 'M'.
        Func<Airport, bool> acceptsRunway = type == "Business charter" ? a => a.Type == 'L' || a.Type == 'M' || a.Type == 'S' : a => a.Type == 'L' || a.Type == 'M';
        // Only destinations at least the band minimum away and with four-character codes are kept.
        var destinations = AirportDb.Nearby(b.Latitude, b.Longitude, max, acceptsRunway).Where(x => x.NauticalMiles >= min && x.Airport.Code.Length == 4).ToList();
        if (destinations.Count == 0) return null;
        var (airport, distance) = destinations[rnd.Next(destinations.Count)];
        // Upper bounds of Random.Next are exclusive: cargo is 800–8999 kg, charters 2–8
        // passengers, scheduled flights 20–169.
        var detail = type switch
        {
            "Cargo" => rnd.Next(800, 9000).ToString(),
            "Air ambulance" => "1",
            "Business charter" => rnd.Next(2, 9).ToString(),
            _ => rnd.Next(20, 170).ToString()
        };
        var briefing = type switch
        {
            "Cargo" => $"Cargo flight to {airport.Name}. {detail} kg of freight, check weight and balance before departure.",
            "Air ambulance" => $"Air ambulance repatriation to {airport.Name}. One patient on a stretcher with a medical team; smooth flight requested.",
            "Business charter" => $"Business charter to {airport.Name} with {detail} passengers. Punctuality matters.",
            _ => $"Passenger flight to {airport.Name} with {detail} passengers."
        };
        return new Mission(Guid.NewGuid().ToString("N"), "plane", type, NewCode(rnd, companyCode), baseCode, b.Name, airport.Code, airport.Name, null, null, null, null, null,
            Math.Round(distance, 0), Minutes(distance, cruise, 25), load, detail, briefing);
    }

    /// <summary>
    /// Great-circle destination point from a start position, distance and initial bearing.
    /// </summary>
    private static (double, double) Destination(double lat, double lon, double nm, double bearingDeg)
    {
        // Earth radius in nautical miles; nm / R is the angular distance in radians.
        const double R = 3440.065;
        var brng = bearingDeg * Math.PI / 180;
        var lat1 = lat * Math.PI / 180;
        var lon1 = lon * Math.PI / 180;
        var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(nm / R) + Math.Cos(lat1) * Math.Sin(nm / R) * Math.Cos(brng));
        var lon2 = lon1 + Math.Atan2(Math.Sin(brng) * Math.Sin(nm / R) * Math.Cos(lat1), Math.Cos(nm / R) - Math.Sin(lat1) * Math.Sin(lat2));
        // Longitude is wrapped into −180..180, e.g. 190° becomes (190 + 540) % 360 − 180 = −170°.
        return (lat2 * 180 / Math.PI, (lon2 * 180 / Math.PI + 540) % 360 - 180);
    }

    /// <summary>
    /// Each entry pairs a mission type with the LZ label and the scene descriptions one is drawn
    /// from.
    /// </summary>
    private static readonly (string type, string load, string[] sites)[] HemsTypes =
    {
        ("Road traffic accident", "Road accident", new[]{ "Two vehicles involved, one patient trapped.", "Motorcyclist, suspected spinal injury.", "Car off the road, patient conscious." }),
        ("Mountain rescue", "Mountain rescue", new[]{ "Hiker fallen on a steep trail.", "Climber injured, winch operation possible.", "Skier with leg fracture off-piste." }),
        ("Cardiac emergency", "Cardiac arrest", new[]{ "Patient in cardiac arrest, CPR in progress.", "Chest pain, suspected heart attack." }),
        ("Work accident", "Work accident", new[]{ "Fall from scaffolding.", "Agricultural machine accident, severe hand injury." }),
        ("Stroke", "Stroke", new[]{ "Suspected stroke, time-critical transport to a stroke unit." })
    };

    private static readonly string[] Turboprops = { "AT4", "AT7", "DH8", "B190", "PC12", "C208", "BE20", "BE9L", "SF34", "JS41", "D228", "L410" };
}

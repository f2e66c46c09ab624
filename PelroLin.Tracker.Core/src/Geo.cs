/*
 * Spherical-earth helpers: haversine distance in meters and nautical miles, a flat north/east
 * offset for small displacements, bearing normalization, and degree/radian conversion.
 */
namespace PelroLin.Tracker.Core;

/// <summary>Geodesia básica sobre esfera (WGS84 aproximada).</summary>
public static class Geo
{
    /// <summary>
    /// Mean Earth radius used as the sphere's radius.
    /// </summary>
    public const double EarthRadiusMeters = 6_371_008.8;
    public const double MetersPerNm = 1852.0;
    public const double FeetPerMeter = 3.28084;
    public const double KnotsPerMeterPerSecond = 1.943844;

    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        var phi1 = ToRad(lat1);
        var phi2 = ToRad(lat2);
        var dPhi = ToRad(lat2 - lat1);
        var dLambda = ToRad(lon2 - lon1);

        var a = Math.Sin(dPhi / 2) * Math.Sin(dPhi / 2) +
                Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(dLambda / 2) * Math.Sin(dLambda / 2);
        // Clamped because rounding can push sqrt(a) just above 1 for near-antipodal points, where
        // Asin would return NaN.
        var c = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        return EarthRadiusMeters * c;
    }

    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2) =>
        DistanceMeters(lat1, lon1, lat2, lon2) / MetersPerNm;

    public static (double Lat, double Lon) Offset(double lat, double lon, double northMeters, double eastMeters)
    {
        var dLat = northMeters / EarthRadiusMeters;
        // East offset is scaled by cos(lat); at ±90° the cosine is zero and the longitude offset
        // is unbounded.
        var dLon = eastMeters / (EarthRadiusMeters * Math.Cos(ToRad(lat)));
        return (lat + ToDeg(dLat), lon + ToDeg(dLon));
    }

    /// <summary>A bearing in degrees brought into [0, 360).</summary>
    public static double NormalizeBearing(double deg) => (deg % 360 + 360) % 360;

    public static double ToRad(double deg) => deg * Math.PI / 180.0;
    public static double ToDeg(double rad) => rad * 180.0 / Math.PI;
}

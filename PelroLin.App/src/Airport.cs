namespace PelroLin.App;

/// <summary>
/// Airport of the database. Type: L=major airport, M=airport, S=airfield,
/// H=heliport, W=seaplane base.
/// </summary>
public sealed record Airport(string Code, string Name, double Latitude, double Longitude, char Type, string Country)
{
    /// <summary>
    /// Unknown letters, including the '?' the loader uses for an empty type, show as "Place".
    /// </summary>
    public string TypeLabel => Type switch
    {
        'L' => "Major airport",
        'M' => "Airport",
        'S' => "Airfield",
        'H' => "Heliport",
        'W' => "Seaplane base",
        _ => "Place",
    };
}

namespace PelroLin.Tracker.Core;

/// <summary>
/// A named point along a route, flagged when it is a landing zone.
/// </summary>
public sealed record StopPoint(string Name, double Latitude, double Longitude, bool IsLandingZone);

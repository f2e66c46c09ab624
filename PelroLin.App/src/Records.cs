/*
 * Immutable records for company data: public-site visibility flags, aircraft types with their
 * registrations and base, scheduled flights with route, duration, fuel and load, and flight-plan
 * points. Being records, they compare by value and are replaced rather than edited.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelroLin.Tracker.Core;
using PelroLin.Tracker.XPlane;
using PelroLin.Tracker.Msfs;

namespace PelroLin.App;

public sealed record PublicSite(bool Enabled, string Key, bool Flights, bool Pilots, bool Stats, bool Map);

public sealed record FleetType(
    string Name,
    string Icao,
    AircraftCategory Category,
    List<string> Registrations,
    string Base
);

/// <summary>
/// Via is null when the flight has no intermediate stop.
/// </summary>
public sealed record ScheduledFlight(
    string Code,
    string Departure,
    string Arrival,
    string? Via,
    string Aircraft,
    int DurationMinutes,
    string Type,
    int FuelKg,
    string LoadLabel,
    string Load,
    string Briefing
);

/// <summary>
/// IsAirport separates airports from other route points that share the same shape.
/// </summary>
public sealed record PlanPoint(
    string Ident,
    string Name,
    double Latitude,
    double Longitude,
    bool IsAirport
);

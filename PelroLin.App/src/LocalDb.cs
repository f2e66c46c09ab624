/*
 * Plain data classes make up a self-contained local database: one LocalDb root holds lists of
 * companies, users, sessions and PIREP copies, plus counters for new company and user ids. Records
 * point at each other only by integer ids. Users and PIREPs carry CompanyId, and sessions and
 * PIREPs carry UserId. Timestamps are kept as strings, and open-ended settings, profiles, checks
 * and extra data as JSON nodes.
 */
using System.Text.Json.Nodes;

namespace PelroLin.App;

/// <summary>
/// Base de données locale et autonome, sans moteur SQL externe.
/// </summary>
public sealed class LocalDb
{
    /// <summary>
    /// Both counters start at 1. PIREPs use string ids, so there is no counter for them.
    /// </summary>
    public int NextCompanyId { get; set; } = 1;
    public int NextUserId { get; set; } = 1;
    public List<LocalCompany> Companies { get; set; } = new();
    public List<LocalUser> Users { get; set; } = new();
    public List<LocalSession> Sessions { get; set; } = new();
    public List<LocalPirep> Pireps { get; set; } = new();
}

public sealed class LocalCompany
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Free-form company settings, an empty JSON object by default.
    /// </summary>
    public JsonObject Config { get; set; } = new();
    public int MaxPilots { get; set; } = 30;
    public string CreatedAt { get; set; } = "";
}

public sealed class LocalUser
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// New users start as role "pilot" with status "invited" until something changes these strings.
    /// </summary>
    public string Role { get; set; } = "pilot";
    public List<string> Permissions { get; set; } = new();
    public JsonObject Profile { get; set; } = new();
    public string Status { get; set; } = "invited";
    /// <summary>
    /// The salt and hash, and the invite hash with its expiry, are nullable, so an invited user can
    /// exist with no password at all.
    /// </summary>
    public string? PassSalt { get; set; }
    public string? PassHash { get; set; }
    public string? InviteHash { get; set; }
    public string? InviteExpires { get; set; }
    /// <summary>
    /// The failed-login count and LockedUntil are plain fields; nothing in these classes changes
    /// them.
    /// </summary>
    public int FailedLogins { get; set; }
    public string? LockedUntil { get; set; }
    public string? LastLogin { get; set; }
    public string CreatedAt { get; set; } = "";
}

public sealed class LocalSession
{
    public int UserId { get; set; }
    /// <summary>
    /// Only a hash of the session token is held here, not the token itself.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
}

/// <summary>
/// Copie locale du PIREP : pilote, statut, durée, atterrissages,
/// contrôles et commentaires.
/// </summary>
public sealed class LocalPirep
{
    public string Id { get; set; } = "";
    public int CompanyId { get; set; }
    public int UserId { get; set; }
    public string? FlightNumber { get; set; }
    public string? Departure { get; set; }
    public string? Arrival { get; set; }
    public string? Via { get; set; }
    public string? Aircraft { get; set; }
    public string? Registration { get; set; }
    public bool Charter { get; set; }
    public List<string> LandingZones { get; set; } = new();
    public string Category { get; set; } = "Airplane";
    /// <summary>
    /// Declared nullable but defaults to an empty string, so it is null only when set that way.
    /// </summary>
    public string? FlightDate { get; set; } = "";
    public bool Complete { get; set; }
    public double FlightMinutes { get; set; }
    public double? BlockMinutes { get; set; }
    public double? FuelKg { get; set; }
    public double? DistanceNm { get; set; }
    public List<int> Landings { get; set; } = new();
    /// <summary>
    /// These are stored values, not computed from Landings, so LandingSum / LandingCount matches
    /// the list only if writers update all three together.
    /// </summary>
    public double LandingSum { get; set; }
    public int LandingCount { get; set; }
    /// <summary>
    /// Defaults describe a clean flight: confidence "Clean", no checks, and zero critical and
    /// warning counts.
    /// </summary>
    public string Confidence { get; set; } = "Clean";
    public JsonArray Checks { get; set; } = new();
    public int Critical { get; set; }
    public int Warnings { get; set; }
    public string? PilotComment { get; set; }
    public string? StaffComment { get; set; }
    /// <summary>
    /// New copies start as "Pending". The reviewer fields stay null until set.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public int? ReviewedBy { get; set; }
    public string? ReviewedAt { get; set; }
    public string SubmittedAt { get; set; } = "";
    public string? Trace { get; set; }
    public JsonObject Data { get; set; } = new();
}

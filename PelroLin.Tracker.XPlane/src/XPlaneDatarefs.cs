/*
 * Gives short string keys to simulator values and lists which X-Plane dataref path each key maps
 * to. Each of the 31 key constants is the Key of exactly one entry in All. The list has two
 * groups: ten entries marked required, then 21 marked optional. Only the engine-running entry sets
 * Indices. Every other entry leaves Indices null.
 */
namespace PelroLin.Tracker.XPlane;

public static class XPlaneDatarefs
{
    /// <summary>
    /// All 31 values are distinct, so a key points to one entry. Unit suffixes such as M, Ms, Fpm
    /// and Kg appear only in the constant names, not in the key strings.
    /// </summary>
    public const string Latitude = "lat";
    public const string Longitude = "lon";
    public const string ElevationM = "elev";
    public const string AglM = "agl";
    public const string Ias = "ias";
    public const string GroundSpeedMs = "gs";
    public const string TruePsi = "psi";
    public const string Theta = "theta";
    public const string Phi = "phi";
    public const string VsFpm = "vs";
    public const string LocalVx = "vx";
    public const string LocalVz = "vz";
    public const string GNormal = "g";
    public const string OnGround = "onground";
    public const string FuelKg = "fuel";
    public const string WeightKg = "weight";
    public const string EnginesRunning = "eng_running";
    public const string EngineCount = "eng_count";
    public const string ParkingBrake = "parkbrake";
    public const string Paused = "paused";
    public const string SimSpeed = "sim_speed";
    public const string GroundSpeedMultiplier = "ground_speed_mult";
    public const string Replay = "replay";
    public const string Crashed = "crashed";
    public const string OverVne = "over_vne";
    public const string Stall = "stall";
    public const string Icao = "icao";
    public const string TailNumber = "tail";
    public const string UiName = "ui_name";
    public const string IsHelicopter = "is_helicopter";
    public const string RunningTime = "running_time";

    /// <summary>
    /// Entries keep the order written here. The ten required ones come first: position, heights,
    /// airspeed, groundspeed, heading, vertical speed, ground contact and fuel. A new key constant
    /// needs a matching entry here, or the list gives it no dataref path.
    /// </summary>
    public static readonly IReadOnlyList<DatarefSpec> All =
    [
        new DatarefSpec(Latitude, "sim/flightmodel/position/latitude", true),
        new DatarefSpec(Longitude, "sim/flightmodel/position/longitude", true),
        new DatarefSpec(ElevationM, "sim/flightmodel/position/elevation", true),
        new DatarefSpec(AglM, "sim/flightmodel/position/y_agl", true),
        new DatarefSpec(Ias, "sim/flightmodel/position/indicated_airspeed", true),
        new DatarefSpec(GroundSpeedMs, "sim/flightmodel/position/groundspeed", true),
        new DatarefSpec(TruePsi, "sim/flightmodel/position/true_psi", true),
        new DatarefSpec(VsFpm, "sim/flightmodel/position/vh_ind_fpm", true),
        new DatarefSpec(OnGround, "sim/flightmodel/failures/onground_any", true),
        new DatarefSpec(FuelKg, "sim/flightmodel/weight/m_fuel_total", true),
        new DatarefSpec(Theta, "sim/flightmodel/position/theta", false),
        new DatarefSpec(Phi, "sim/flightmodel/position/phi", false),
        new DatarefSpec(LocalVx, "sim/flightmodel/position/local_vx", false),
        new DatarefSpec(LocalVz, "sim/flightmodel/position/local_vz", false),
        new DatarefSpec(GNormal, "sim/flightmodel/forces/g_nrml", false),
        new DatarefSpec(WeightKg, "sim/flightmodel/weight/m_total", false),
        new DatarefSpec(EnginesRunning, "sim/flightmodel/engine/ENGN_running", false, [0, 1, 2, 3, 4, 5, 6, 7]),
        new DatarefSpec(EngineCount, "sim/aircraft/engine/acf_num_engines", false),
        new DatarefSpec(ParkingBrake, "sim/cockpit2/controls/parking_brake_ratio", false),
        new DatarefSpec(Paused, "sim/time/paused", false),
        new DatarefSpec(SimSpeed, "sim/time/sim_speed", false),
        new DatarefSpec(GroundSpeedMultiplier, "sim/time/ground_speed", false),
        new DatarefSpec(Replay, "sim/operation/prefs/replay_mode", false),
        new DatarefSpec(Crashed, "sim/flightmodel2/misc/has_crashed", false),
        new DatarefSpec(OverVne, "sim/flightmodel/failures/over_vne", false),
        new DatarefSpec(Stall, "sim/flightmodel/failures/stallwarning", false),
        new DatarefSpec(Icao, "sim/aircraft/view/acf_ICAO", false),
        new DatarefSpec(TailNumber, "sim/aircraft/view/acf_tailnum", false),
        new DatarefSpec(UiName, "sim/aircraft/view/acf_ui_name", false),
        new DatarefSpec(IsHelicopter, "sim/aircraft2/metadata/is_helicopter", false),
        new DatarefSpec(RunningTime, "sim/time/total_running_time_sec", false),
    ];
}

/*
 * Streams the user aircraft's state from Microsoft Flight Simulator as SimSample values through
 * SimConnect. StreamAsync opens the connection on a wait handle and adds each entry of Variables
 * to one data definition, whose field order AircraftData mirrors. It subscribes to the Pause and
 * Crashed system events and requests that definition once a second. Whenever the handle is
 * signalled, ReceiveMessage runs the callbacks. Data callbacks queue samples built by BuildSample,
 * event callbacks set the _paused and _crashed flags those samples copy, and a quit callback
 * stores a failure that the loop then throws.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using PelroLin.Tracker.Core;

namespace PelroLin.Tracker.Msfs;

/// <summary>
/// Connection settings for MSFS. Nothing to set yet: SimConnect finds the local simulator itself.
/// </summary>
public sealed class MsfsOptions { }

/// <summary>An MSFS failure whose message is shown to the user.</summary>
public sealed class MsfsException : Exception
{
    /// <summary>
    /// The inner exception keeps the COM or loader error behind the message the user sees; Open and
    /// StreamAsync pass it when they wrap one.
    /// </summary>
    public MsfsException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Microsoft Flight Simulator 2020/2024 through the managed SimConnect API: one data definition of
/// the user aircraft requested every second, plus the Pause and Crashed system events.
/// </summary>
public sealed class MsfsAdapter : ISimulatorAdapter
{
    /// <summary>
    /// Numeric ids 0 to 3 chosen by the client: one names the data definition, one the periodic
    /// request and two the system events, and callbacks compare against them.
    /// </summary>
    private enum Ids : uint { Aircraft, AircraftRequest, Pause, Crashed }

    /// <summary>SimVars with their units, in the order of the fields of <see cref="AircraftData"/>.</summary>
    private static readonly (string Name, string Units, SIMCONNECT_DATATYPE Type)[] Variables =
    [
        ("PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64),
        ("AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64),
        ("GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
        ("VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
        ("VELOCITY BODY Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64),
        ("VELOCITY BODY X", "feet per second", SIMCONNECT_DATATYPE.FLOAT64),
        ("G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64),
        ("SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("FUEL TOTAL QUANTITY WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64),
        ("TOTAL WEIGHT", "pounds", SIMCONNECT_DATATYPE.FLOAT64),
        ("NUMBER OF ENGINES", "number", SIMCONNECT_DATATYPE.FLOAT64),
        ("GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("GENERAL ENG COMBUSTION:2", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("GENERAL ENG COMBUSTION:3", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("GENERAL ENG COMBUSTION:4", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("BRAKE PARKING POSITION", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("IS SLEW ACTIVE", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64),
        ("OVERSPEED WARNING", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("STALL WARNING", "bool", SIMCONNECT_DATATYPE.FLOAT64),
        ("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second", SIMCONNECT_DATATYPE.FLOAT64),
        ("ATC MODEL", "", SIMCONNECT_DATATYPE.STRING32),
        ("TITLE", "", SIMCONNECT_DATATYPE.STRING256),
        ("ATC ID", "", SIMCONNECT_DATATYPE.STRING32),
        ("CATEGORY", "", SIMCONNECT_DATATYPE.STRING32),
    ];

    /// <summary>
    /// Pack = 1 with ANSI strings keeps the marshalled layout free of padding: 27 doubles (216
    /// bytes), then fixed strings of 32, 256, 32 and 32 bytes, 568 bytes in all, in the same order
    /// as Variables.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    private struct AircraftData
    {
        /// <summary>
        /// Every numeric SimVar, flags included, is requested as FLOAT64, so a flag arrives as a
        /// double that BuildSample tests with != 0.
        /// </summary>
        public double Latitude, Longitude, AltitudeFt, AltitudeAglFt, IasKt, GroundSpeedKt, HeadingTrue, VerticalSpeedFpm;
        public double Pitch, Bank, BodyForwardFps, BodyLateralFps, G, OnGround, FuelLb, WeightLb, EngineCount;
        public double Engine1, Engine2, Engine3, Engine4, ParkingBrake, Slew, SimRate, Overspeed, Stall, TouchdownFps;
        /// <summary>
        /// SizeConst must equal the STRING32 or STRING256 size given in Variables, or each later
        /// field would be read at the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string AtcId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Category;
    }

    /// <summary>
    /// Exact pound-to-kilogram factor, applied to fuel and total weight.
    /// </summary>
    private const double KgPerPound = 0.45359237;
    /// <summary>
    /// One foot per second is about 0.5925 knots: a body velocity of 100 ft/s gives 59.25 kt.
    /// </summary>
    private const double KnotsPerFootPerSecond = 0.592484;

    private readonly MsfsOptions _options;
    /// <summary>
    /// Written by the event callback and copied into every sample by BuildSample, so each sample
    /// carries the latest event state.
    /// </summary>
    private bool _paused;
    private bool _crashed;

    public MsfsAdapter(MsfsOptions options) => _options = options;

    /// <summary>
    /// Replaced by the application name and major.minor version once the open message arrives.
    /// </summary>
    public string Name { get; private set; } = "Microsoft Flight Simulator";

    /// <summary>Non-fatal trouble, such as a variable the simulator refused.</summary>
    public event Action<string>? Warning;

    public async IAsyncEnumerable<SimSample> StreamAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // Reset so that a new stream on the same adapter starts without a pause or crash left over
        // from an earlier connection.
        _paused = _crashed = false;
        // Filled by the data callback while ReceiveMessage runs and drained by the loop right
        // after it, so the two never touch it at once.
        var received = new Queue<SimSample>();
        // Set by the quit callback and thrown by the loop after ReceiveMessage returns, not from
        // inside the callback.
        Exception? failure = null;
        // Maps the packet id of each AddToDataDefinition to its SimVar, so that an exception
        // carrying that send id can name the refused variable.
        var sentVariables = new Dictionary<uint, string>();
        // AutoReset: each signal from SimConnect releases exactly one wait.
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
        // Declared after signal, so it is disposed first, including when the consumer stops early
        // or an exception leaves the loop.
        using var sim = Open(signal);
        sim.OnRecvOpen += (_, d) => Name = $"{d.szApplicationName} {d.dwApplicationVersionMajor}.{d.dwApplicationVersionMinor}";
        sim.OnRecvQuit += (_, _) => failure = new MsfsException("Microsoft Flight Simulator was closed.");
        // A refusal only raises Warning, and streaming goes on; an unknown send id gets the
        // generic message.
        sim.OnRecvException += (_, e) => Warning?.Invoke(sentVariables.TryGetValue(e.dwSendID, out var variable)
            ? $"the simulator refused the variable {variable} ({(SIMCONNECT_EXCEPTION)e.dwException})."
            : $"SimConnect refused a request ({(SIMCONNECT_EXCEPTION)e.dwException}).");
        sim.OnRecvEvent += (_, e) =>
        {
            // Pause's dwData is nonzero while paused. Crashed only ever sets its flag, so after a
            // crash every later sample of this stream reports Crashed.
            if (e.uEventID == (uint)Ids.Pause) _paused = e.dwData != 0;
            else if (e.uEventID == (uint)Ids.Crashed) _crashed = true;
        };
        sim.OnRecvSimobjectData += (_, d) =>
        {
            // dwData[0] holds the structure registered for the definition; data for any other
            // request id is ignored.
            if (d.dwRequestID == (uint)Ids.AircraftRequest) received.Enqueue(BuildSample((AircraftData)d.dwData[0]));
        };
        // Order matters: entries are appended to the definition in array order, which must match
        // AircraftData's field order.
        foreach (var (name, units, type) in Variables)
        {
            sim.AddToDataDefinition(Ids.Aircraft, name, units, type, 0, uint.MaxValue);
            // Must follow the add directly, because a later exception's dwSendID refers to this
            // last packet id.
            sim.GetLastSentPacketID(out var sendId);
            sentVariables[sendId] = name;
        }
        // Called only after every variable is added, so the definition's data is marshalled into
        // AircraftData.
        sim.RegisterDataDefineStruct<AircraftData>(Ids.Aircraft);
        sim.SubscribeToSystemEvent(Ids.Pause, "Pause");
        sim.SubscribeToSystemEvent(Ids.Crashed, "Crashed");
        // SECOND with the DEFAULT flag asks for the whole definition once a second, changed or
        // not, so a sample arrives about every second.
        sim.RequestDataOnSimObject(Ids.AircraftRequest, Ids.Aircraft, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

        // Cancellation is checked only between waits, so stopping can take up to the 500 ms wait
        // plus one dispatch.
        while (!ct.IsCancellationRequested)
        {
            // The wait runs off the caller's thread; messages are then dispatched here, one thread
            // for every SimConnect call.
            if (!await Task.Run(() => signal.WaitOne(500), CancellationToken.None)) continue;
            // A COM error here ends the stream with a user-facing MsfsException that keeps the
            // original as inner.
            try { sim.ReceiveMessage(); }
            catch (COMException ex) { throw new MsfsException("The connection to Microsoft Flight Simulator was lost.", ex); }
            // Samples queued in the same dispatch as a quit are not yielded, because the failure
            // is thrown before the queue is drained.
            if (failure != null) throw failure;
            while (received.Count > 0 && !ct.IsCancellationRequested) yield return received.Dequeue();
        }
    }

    /// <summary>Opens SimConnect. Kept apart so that a missing SimConnect library fails here, inside the try.</summary>
    private static SimConnect Open(EventWaitHandle signal)
    {
        // A COM error at open means no simulator answered. Load errors, including a DLL of the
        // wrong architecture (BadImageFormatException), get the install message instead.
        try { return Connect(signal); }
        catch (COMException ex)
        { throw new MsfsException("Microsoft Flight Simulator is not running: start MSFS 2020/2024 and load a flight.", ex); }
        catch (Exception ex) when (ex is DllNotFoundException or FileNotFoundException or BadImageFormatException or TypeLoadException)
        { throw new MsfsException("SimConnect.dll could not be loaded: install the MSFS SDK's SimConnect.dll beside the application.", ex); }
    }

    /// <summary>
    /// NoInlining keeps the SimConnect construction in its own method body, so the type is resolved
    /// only when this method is compiled, inside Open's try. The arguments are the client name, no
    /// window, no user message, the wait handle to signal, and config index 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static SimConnect Connect(EventWaitHandle signal) => new("PelroLin Crew", IntPtr.Zero, 0, signal, 0);

    private SimSample BuildSample(AircraftData d)
    {
        // The count arrives as a double and is truncated. Combustion flags past it are ignored:
        // with a count of 2 and flags 1,0,1,0, EnginesRunning is 1. The clamp keeps counts below 0
        // or above 4 inside the four fields.
        var engineCount = (int)d.EngineCount;
        var engines = new[] { d.Engine1, d.Engine2, d.Engine3, d.Engine4 };
        // UtcTime is the moment of dispatch. SimRate at or below 0 becomes 1. A touchdown of 3
        // ft/s becomes -180 fpm. IsHelicopter is null when the category is blank.
        return new SimSample
        {
            UtcTime = DateTime.UtcNow,
            Latitude = d.Latitude,
            Longitude = d.Longitude,
            AltitudeMslFt = d.AltitudeFt,
            AltitudeAglFt = d.AltitudeAglFt,
            IndicatedAirspeedKt = d.IasKt,
            GroundSpeedKt = d.GroundSpeedKt,
            HeadingTrueDeg = Geo.NormalizeBearing(d.HeadingTrue),
            VerticalSpeedFpm = d.VerticalSpeedFpm,
            // MSFS counts pitch up as negative.
            PitchDeg = -d.Pitch,
            RollDeg = d.Bank,
            ForwardSpeedKt = d.BodyForwardFps * KnotsPerFootPerSecond,
            LateralSpeedKt = d.BodyLateralFps * KnotsPerFootPerSecond,
            GForce = d.G,
            OnGround = d.OnGround != 0,
            FuelKg = d.FuelLb * KgPerPound,
            TotalWeightKg = d.WeightLb * KgPerPound,
            EnginesRunning = engines.Take(Math.Clamp(engineCount, 0, engines.Length)).Count(e => e != 0),
            EngineCount = engineCount,
            ParkingBrakeSet = d.ParkingBrake != 0,
            Paused = _paused,
            Slew = d.Slew != 0,
            SimRate = d.SimRate > 0 ? d.SimRate : 1,
            Crashed = _crashed,
            Overspeed = d.Overspeed != 0,
            StallWarning = d.Stall != 0,
            // The simulator gives feet per second, positive downward.
            TouchdownVerticalSpeedFpm = -Math.Abs(d.TouchdownFps) * 60,
            AircraftIcao = Blank(d.Model),
            AircraftName = Blank(d.Title),
            Registration = Blank(d.AtcId),
            IsHelicopter = Blank(d.Category) is { } category ? category.Equals("Helicopter", StringComparison.OrdinalIgnoreCase) : null,
        };
    }

    /// <summary>
    /// Turns an empty or blank fixed-length field into null and trims the rest.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

// STAND-IN for the managed SimConnect wrapper of the MSFS SDK (Microsoft.FlightSimulator.SimConnect).
// MSFS cannot run on these machines: this plain replacement holds only the members that
// PelroLin.Tracker.Msfs calls. It plays a flight from the keyframe file named by the environment
// setting SIMCONNECT_STANDIN_FLIGHT (see stubs/Keyframes.cs): "t" in simulator seconds, SimVar and
// system event names with values in the units the client asks for. It fills the client's registered
// data structure in definition order and delivers it at the requested period, in real time. Without
// the setting, opening fails as SimConnect does when the simulator is not running.
using System.Reflection;
using System.Runtime.InteropServices;
using PelroLin.Stubs;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256, STRING260, STRINGV }
public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT, CHANGED, TAGGED }
public enum SIMCONNECT_EXCEPTION : uint { NONE, ERROR, SIZE_MISMATCH, UNRECOGNIZED_ID, UNOPENED, VERSION_MISMATCH, TOO_MANY_GROUPS, NAME_UNRECOGNIZED }

public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = "";
    public uint dwApplicationVersionMajor, dwApplicationVersionMinor;
}
public class SIMCONNECT_RECV_QUIT : SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID, dwData; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID, dwDefineID; public object[] dwData = []; }

public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    private readonly Keyframes _flight;
    private readonly DateTime _openedUtc = DateTime.UtcNow;
    private volatile bool _closed;
    private readonly Dictionary<uint, List<string>> _definitions = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private readonly List<(uint Request, uint Define, double PeriodSec)> _requests = new();
    private readonly Dictionary<string, uint> _events = new();
    private readonly Dictionary<string, double> _eventValues = new();
    private readonly Queue<SIMCONNECT_RECV_EXCEPTION> _refusals = new();
    private uint _packets;
    private bool _openSent;
    private double _lastDelivered = double.NegativeInfinity;

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
    public event RecvExceptionEventHandler? OnRecvException;
    public event RecvEventEventHandler? OnRecvEvent;
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        var path = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN_FLIGHT");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new COMException("Error HRESULT E_FAIL has been returned from a call to a COM component.", unchecked((int)0x80004005));
        _flight = Keyframes.Load(path);
        // Messages are signalled on the client's wait handle from the simulator's own thread.
        new Thread(() =>
        {
            try { while (!_closed) { ((EventWaitHandle)hEventHandle).Set(); Thread.Sleep(100); } }
            catch (ObjectDisposedException) { /* the client closed its handle */ }
        }) { IsBackground = true }.Start();
    }

    private double SimTime => (DateTime.UtcNow - _openedUtc).TotalSeconds;

    public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        var id = Convert.ToUInt32(DefineID);
        if (!_definitions.TryGetValue(id, out var list)) _definitions[id] = list = new();
        list.Add(DatumName);
        _packets++;
        // A variable the flight never names is refused later, as the simulator refuses an unknown name.
        if (!_flight.Has(DatumName))
            _refusals.Enqueue(new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED, dwSendID = _packets, dwIndex = 2 });
    }

    public void GetLastSentPacketID(out uint dwSendID) => dwSendID = _packets;

    public void RegisterDataDefineStruct<T>(Enum dwID) { _packets++; _structs[Convert.ToUInt32(dwID)] = typeof(T); }

    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit) =>
        _requests.Add((Convert.ToUInt32(RequestID), Convert.ToUInt32(DefineID), Period == SIMCONNECT_PERIOD.SECOND ? 1.0 : 1 / 30.0));

    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName) => _events[SystemEventName] = Convert.ToUInt32(EventID);

    /// <summary>Dispatches what is due: the open message first, then event changes and data.</summary>
    public void ReceiveMessage()
    {
        if (!_openSent)
        {
            _openSent = true;
            OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect stand-in", dwApplicationVersionMajor = 1 });
            return;
        }
        while (_refusals.TryDequeue(out var refusal)) OnRecvException?.Invoke(this, refusal);
        var t = SimTime;
        foreach (var (name, id) in _events)
        {
            var v = _flight.Number(name, t);
            if (_eventValues.TryGetValue(name, out var old) ? old != v : v != 0)
                OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = id, dwData = (uint)v });
            _eventValues[name] = v;
        }
        if (_requests.Count == 0 || t - _lastDelivered < _requests.Min(r => r.PeriodSec)) return;
        _lastDelivered = t;
        foreach (var (request, define, _) in _requests)
            OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request, dwDefineID = define, dwData = [Fill(define, t)] });
    }

    private object Fill(uint define, double t)
    {
        var type = _structs[define];
        var data = Activator.CreateInstance(type)!;
        var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        var names = _definitions[define];
        for (var i = 0; i < fields.Length && i < names.Count; i++)
            fields[i].SetValue(data, fields[i].FieldType == typeof(string)
                ? _flight.At(names[i], t)?.ToString() ?? ""
                : _flight.Number(names[i], t));
        return data;
    }

    public void Dispose() => _closed = true;
}

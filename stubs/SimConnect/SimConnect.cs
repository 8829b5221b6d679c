// Stand-in for Microsoft Flight Simulator's managed SimConnect client (Microsoft.FlightSimulator.SimConnect.dll),
// which no package registry serves and which needs the simulator running. It holds only what
// MsfsSimConnectSource calls, and plays a simulator from a feed file: SIMCONNECT_FEED names a JSON-lines file,
// one line a second of simulator time, each an object of SimVar (or system event) name to value.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_PERIOD
{
    SIM_FRAME,
    SECOND,
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT,
    CHANGED,
}

public enum SIMCONNECT_DATATYPE
{
    INT32,
    FLOAT64,
    STRING32,
    STRING256,
}

public enum SIMCONNECT_EXCEPTION
{
    NAME_UNRECOGNIZED = 7,
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_EXCEPTION
{
    public uint dwException;
    public uint dwSendID;
    public uint dwIndex;
}

public class SIMCONNECT_RECV_EVENT
{
    public uint uEventID;
    public uint dwData;
}

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    private readonly List<Dictionary<string, JsonElement>> _lines = [];
    private readonly Dictionary<Enum, Datum> _definitions = new();
    private readonly Dictionary<Enum, Type> _structs = new();
    private readonly List<(Enum Request, Enum Definition)> _requests = [];
    private readonly Dictionary<string, Enum> _systemEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unrecognized = new(StringComparer.Ordinal);
    private readonly Dictionary<string, uint> _toldEvents = new(StringComparer.OrdinalIgnoreCase);
    private uint _lastSentPacketId;
    private int _next;
    private long? _lastDeliveredMs;

    public SimConnect(string name, nint windowHandle, uint userEventWin32, EventWaitHandle? eventHandle, uint configIndex)
    {
        var feed = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
        if (string.IsNullOrWhiteSpace(feed) || !File.Exists(feed))
        {
            throw new COMException("No simulator is running (SIMCONNECT_FEED names no feed file).", unchecked((int)0x80004005));
        }

        foreach (var line in File.ReadLines(feed).Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            _lines.Add(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(line) ?? []);
        }
    }

    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event Action<SimConnect, SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event Action<SimConnect, SIMCONNECT_RECV_EVENT>? OnRecvEvent;

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        // Each call replaces the datum kept for the definition, so a definition holds one datum
        // here, whereas SimConnect appends each added datum to the definition. Units, epsilon and
        // datum id are ignored.
        _definitions[defineId] = new Datum(datumName, datumType, ++_lastSentPacketId);
    }

    public void RegisterDataDefineStruct<T>(Enum defineId)
    {
        _structs[defineId] = typeof(T);
    }

    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
    {
        // Object, period, flags, origin, interval and limit are ignored. Every request gets a
        // value on each feed line, whereas SimConnect sends at the requested period and, with
        // CHANGED, only when a value changes.
        _requests.Add((requestId, defineId));
        _lastSentPacketId++;
    }

    public void SubscribeToSystemEvent(Enum eventId, string systemEventName)
    {
        _systemEvents[systemEventName] = eventId;
        _lastSentPacketId++;
    }

    public uint GetLastSentPacketID() => _lastSentPacketId;

    /// <summary>Delivers the next feed line once a second has passed since the last; the last line repeats.
    /// A system event is told as the simulator tells it: its first state, then only each change.</summary>
    public void ReceiveMessage()
    {
        var nowMs = Environment.TickCount64;
        if (_lines.Count == 0 || nowMs - _lastDeliveredMs < 1000)
        {
            return;
        }

        _lastDeliveredMs = nowMs;
        var line = _lines[Math.Min(_next++, _lines.Count - 1)];
        foreach (var (request, definition) in _requests)
        {
            if (!_definitions.TryGetValue(definition, out var datum) || !line.TryGetValue(datum.Name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Null)
            {
                if (_unrecognized.Add(datum.Name))
                {
                    OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION
                    {
                        dwException = (uint)SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED,
                        dwSendID = datum.SendId,
                    });
                }

                continue;
            }

            if (_structs.TryGetValue(definition, out var type))
            {
                OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = Convert.ToUInt32(request),
                    dwData = [LayOut(type, datum.Type, value)],
                });
            }
        }

        foreach (var (name, eventId) in _systemEvents)
        {
            if (!line.TryGetValue(name, out var value) || value.ValueKind != JsonValueKind.Number)
            {
                continue;
            }

            var state = (uint)value.GetDouble();
            if (!_toldEvents.TryGetValue(name, out var told) || told != state)
            {
                _toldEvents[name] = state;
                OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = Convert.ToUInt32(eventId), dwData = state });
            }
        }
    }

    /// <summary>
    /// Closes nothing here, whereas the SimConnect client closes its connection to the simulator on
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>Writes the value as the simulator sends it, then reads it back as the registered struct.</summary>
    private static object LayOut(Type type, SIMCONNECT_DATATYPE datumType, JsonElement value)
    {
        var bytes = datumType switch
        {
            SIMCONNECT_DATATYPE.FLOAT64 => BitConverter.GetBytes(Number(value)),
            SIMCONNECT_DATATYPE.INT32 => BitConverter.GetBytes((int)Number(value)),
            SIMCONNECT_DATATYPE.STRING32 => Text(value, 32),
            _ => Text(value, 256),
        };
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return Marshal.PtrToStructure(buffer, type)!;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static double Number(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => value.GetDouble(),
    };

    private static byte[] Text(JsonElement value, int size)
    {
        var bytes = new byte[size];
        var text = Encoding.ASCII.GetBytes(value.ToString());
        Array.Copy(text, bytes, Math.Min(text.Length, size - 1));
        return bytes;
    }

    private sealed record Datum(string Name, SIMCONNECT_DATATYPE Type, uint SendId);
}

/*
 * Reads flight data from a running simulator over SimConnect and turns it into a stream of
 * `SimSample` snapshots. `EnsureConnected` opens the connection lazily. It registers one data
 * definition and one request per entry of `MsfsSimConnectVariables.All`, using the list index as
 * both IDs, and subscribes to the Pause system event. The SimConnect handlers keep the latest
 * value of each variable, a rolling window of fast samples and the pause flag. `EmitIfDue`
 * throttles these into snapshots on a locked queue. `ReadSamplesAsync` pumps `ReceiveMessage` and
 * drains that queue, and each sent packet ID is mapped to its variable so SimConnect exceptions
 * can be reported by name.
 */
using Microsoft.FlightSimulator.SimConnect;
using Sysaro.Protocol.Sim;

namespace Sysaro.Sim.Msfs.SimConnect;

public sealed partial class MsfsSimConnectSource : ISimSource, IAsyncDisposable
{
    public const uint DefaultWindowMessage = 0x0402;

    private readonly nint _windowHandle;
    private readonly uint _windowMessage;
    private readonly EventWaitHandle? _eventHandle;
    /// <summary>
    /// Set to true only by `CreateWithEventHandle` through its object initializer. `DisposeAsync`
    /// disposes the event handle only when this flag is true.
    /// </summary>
    private bool _ownsEventHandle;
    private readonly TimeSpan _pollInterval;
    private Microsoft.FlightSimulator.SimConnect.SimConnect? _simConnect;
    /// <summary>
    /// Holds the last state of the Pause system event: true when its data was nonzero.
    /// </summary>
    private bool _pausedFromSystemEvent;
    /// <summary>
    /// Hands snapshots from the SimConnect handlers to `ReadSamplesAsync`. Every access goes
    /// through `Write` or `TryRead`, which lock on this queue.
    /// </summary>
    private readonly Queue<SimSample> _samples = new();
    private readonly LatestValues _latest = new();
    /// <summary>
    /// Keeps fast samples from roughly the last 3000 ms, pruned in `TrackFastSample` and copied
    /// into each snapshot.
    /// </summary>
    private readonly Queue<SimFastSample> _fastSamples = new();
    /// <summary>
    /// Maps the packet ID of each send to the variable it concerned, so an exception's `dwSendID`
    /// can be tied back to a variable name and units.
    /// </summary>
    private readonly Dictionary<uint, MsfsSimConnectVariable> _sendIdVariables = new();
    /// <summary>
    /// The client event ID passed to `SubscribeToSystemEvent` and compared against `uEventID` in
    /// the event handler.
    /// </summary>
    private enum SystemEvent { Pause = 10000 }
    /// <summary>
    /// Starts at construction time, so the first unforced snapshot comes at least one second after
    /// construction.
    /// </summary>
    private DateTimeOffset _lastEmitted = DateTimeOffset.UtcNow;

    public MsfsSimConnectSource(
        nint windowHandle,
        uint windowMessage = DefaultWindowMessage,
        TimeSpan? pollInterval = null,
        EventWaitHandle? eventHandle = null)
    {
        _windowHandle = windowHandle;
        _windowMessage = windowMessage;
        _eventHandle = eventHandle;
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(50);
    }

    /// <summary>
    /// Passes a zero window handle and message, so the connection is signalled through the new
    /// auto-reset event instead. The initializer marks that handle as owned so `DisposeAsync`
    /// releases it.
    /// </summary>
    public static MsfsSimConnectSource CreateWithEventHandle(TimeSpan? pollInterval = null) =>
        new(
            IntPtr.Zero,
            0,
            pollInterval,
            new EventWaitHandle(false, EventResetMode.AutoReset)) { _ownsEventHandle = true };

    public string Name => "msfs-simconnect";
    public event EventHandler<SimConnectExceptionInfo>? ExceptionReceived;

    /// <summary>
    /// Connects on the first call. Each pass calls `ReceiveMessage` so the registered handlers run
    /// and may enqueue snapshots, drains every queued snapshot, then waits the poll interval.
    /// Cancellation is checked at the loop head. If it happens during the delay, `Task.Delay`
    /// throws instead of ending the sequence quietly.
    /// </summary>
    public async IAsyncEnumerable<SimSample> ReadSamplesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        while (!cancellationToken.IsCancellationRequested)
        {
            _simConnect!.ReceiveMessage();
            while (TryRead(out var sample))
            {
                yield return sample;
            }

            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clearing the reference means a later `EnsureConnected` would open a fresh connection rather
    /// than reuse a disposed one.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _simConnect?.Dispose();
        _simConnect = null;
        if (_ownsEventHandle)
        {
            _eventHandle?.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Idempotent: it returns at once when a connection exists, so it is safe to call before every
    /// read.
    /// </summary>
    private void EnsureConnected()
    {
        if (_simConnect is not null)
        {
            return;
        }

        _simConnect = new Microsoft.FlightSimulator.SimConnect.SimConnect(
            "Sysaro App",
            _windowHandle,
            _windowMessage,
            _eventHandle,
            0);
        // The request ID is the variable's index in `All`. IDs outside the list and empty payloads
        // are dropped. Only the first datum is read because each definition holds exactly one
        // variable.
        _simConnect.OnRecvSimobjectData += (_, data) =>
        {
            // An unchecked cast makes very large IDs negative; for example, 0xFFFFFFFF becomes -1,
            // which the range check then rejects.
            var variableIndex = unchecked((int)data.dwRequestID);
            if (variableIndex < 0 || variableIndex >= MsfsSimConnectVariables.All.Count || data.dwData.Length == 0)
            {
                return;
            }

            var variable = MsfsSimConnectVariables.All[variableIndex];
            var datum = data.dwData[0];
            var value = ReadDatum(variable.Kind, datum);
            _latest.Set(variable.Name, value);
            TrackFastSample(variable, value);
            // Per-frame updates can arrive many times a second, but this emits at most one
            // snapshot per second unless forced.
            EmitIfDue();
        };
        _simConnect.OnRecvException += (_, exception) =>
        {
            var info = ToExceptionInfo(exception);
            // `TrimEnd` drops the trailing space left when `Units` is null.
            Console.Error.WriteLine(
                $"SimConnect exception: {info.Exception}, send {info.SendId}, index {info.Index}, variable {info.VariableName ?? "unknown"} {info.Units}".TrimEnd());
            ExceptionReceived?.Invoke(this, info);
        };
        _simConnect.OnRecvEvent += (_, simEvent) =>
        {
            if (simEvent.uEventID == (uint)SystemEvent.Pause)
            {
                // Forcing an emit makes a pause change appear at once instead of waiting out the
                // one-second throttle.
                _pausedFromSystemEvent = simEvent.dwData != 0;
                EmitIfDue(force: true);
            }
        };

        // Definition and request share the loop index, which is how the data handler finds the
        // variable again.
        for (var index = 0; index < MsfsSimConnectVariables.All.Count; index++)
        {
            var variable = MsfsSimConnectVariables.All[index];
            var definition = (DataDefinition)index;
            var request = (DataRequest)index;
            _simConnect.AddToDataDefinition(
                definition,
                variable.Name,
                variable.Units,
                ToDataType(variable.Kind),
                0,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_UNUSED);
            // Must run right after each send, since it reads the ID of the most recently sent
            // packet. Both the definition packet and the request packet are recorded.
            RecordLastSend(variable);
            RegisterStruct(variable.Kind, definition);

            // Variables marked `FastWhenChanged` are requested every sim frame but only when their
            // value changes. All others arrive once per second.
            _simConnect.RequestDataOnSimObject(
                request,
                definition,
                Microsoft.FlightSimulator.SimConnect.SimConnect.SIMCONNECT_OBJECT_ID_USER,
                variable.FastWhenChanged ? SIMCONNECT_PERIOD.SIM_FRAME : SIMCONNECT_PERIOD.SECOND,
                variable.FastWhenChanged ? SIMCONNECT_DATA_REQUEST_FLAG.CHANGED : SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0);
            RecordLastSend(variable);
        }

        _simConnect.SubscribeToSystemEvent(SystemEvent.Pause, "Pause");
        RecordLastSend(new MsfsSimConnectVariable("Pause system event", null, SimConnectValueKind.Int32, false));
    }

    /// <summary>
    /// Example: if the last snapshot was at 10.0 s, an unforced call at 10.4 s returns without
    /// emitting, and one at 11.0 s emits and resets the timer. The fast-sample queue is copied with
    /// `ToArray`, so later pruning does not change a snapshot already emitted.
    /// </summary>
    private void EmitIfDue(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && now - _lastEmitted < TimeSpan.FromSeconds(1))
        {
            return;
        }

        _lastEmitted = now;
        Write(_latest.ToSample(now.ToUnixTimeMilliseconds(), _pausedFromSystemEvent, _fastSamples.ToArray()));
    }

    /// <summary>
    /// Only double values of fast variables are kept. `VERTICAL SPEED` fills the first value, `G
    /// FORCE` the second, and other fast variables record a timestamp with both values null.
    /// </summary>
    private void TrackFastSample(MsfsSimConnectVariable variable, object? value)
    {
        if (!variable.FastWhenChanged || value is not double number)
        {
            return;
        }

        var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sample = variable.Name switch
        {
            "VERTICAL SPEED" => new SimFastSample(t, number, null),
            "G FORCE" => new SimFastSample(t, null, number),
            _ => new SimFastSample(t, null, null)
        };
        _fastSamples.Enqueue(sample);
        // Pruning is relative to the newest timestamp: with t = 10000, an entry at 6999 is removed
        // and one at 7000 stays.
        while (_fastSamples.Count > 0 && t - _fastSamples.Peek().T > 3000)
        {
            _fastSamples.Dequeue();
        }
    }

    /// <summary>
    /// Unknown send IDs give null name and units. The exception code is shown by its enum name when
    /// defined, else as its raw number.
    /// </summary>
    private SimConnectExceptionInfo ToExceptionInfo(SIMCONNECT_RECV_EXCEPTION exception)
    {
        _sendIdVariables.TryGetValue(exception.dwSendID, out var variable);
        var code = unchecked((int)exception.dwException);
        var exceptionName = Enum.IsDefined(typeof(SIMCONNECT_EXCEPTION), code)
            ? ((SIMCONNECT_EXCEPTION)code).ToString()
            : exception.dwException.ToString();
        return new SimConnectExceptionInfo(
            exceptionName,
            exception.dwSendID,
            exception.dwIndex,
            variable?.Name,
            variable?.Units);
    }

    private void RecordLastSend(MsfsSimConnectVariable variable)
    {
        var sendId = _simConnect!.GetLastSentPacketID();
        _sendIdVariables[sendId] = variable;
    }

    /// <summary>
    /// Must agree with `ToDataType` for the same kind. Otherwise the received datum is a different
    /// struct, and `ReadDatum` yields null.
    /// </summary>
    private void RegisterStruct(SimConnectValueKind kind, DataDefinition definition)
    {
        switch (kind)
        {
            case SimConnectValueKind.Float64:
                _simConnect!.RegisterDataDefineStruct<SimConnectFloat64Datum>(definition);
                break;
            case SimConnectValueKind.Int32:
                _simConnect!.RegisterDataDefineStruct<SimConnectInt32Datum>(definition);
                break;
            case SimConnectValueKind.String32:
                _simConnect!.RegisterDataDefineStruct<SimConnectString32Datum>(definition);
                break;
            case SimConnectValueKind.String256:
                _simConnect!.RegisterDataDefineStruct<SimConnectString256Datum>(definition);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    private static SIMCONNECT_DATATYPE ToDataType(SimConnectValueKind kind) => kind switch
    {
        SimConnectValueKind.Float64 => SIMCONNECT_DATATYPE.FLOAT64,
        SimConnectValueKind.Int32 => SIMCONNECT_DATATYPE.INT32,
        SimConnectValueKind.String32 => SIMCONNECT_DATATYPE.STRING32,
        SimConnectValueKind.String256 => SIMCONNECT_DATATYPE.STRING256,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Returns null when the kind and the received struct type disagree. The null is still stored,
    /// and every `LatestValues` reader treats it as missing.
    /// </summary>
    private static object? ReadDatum(SimConnectValueKind kind, object datum) => (kind, datum) switch
    {
        (SimConnectValueKind.Float64, SimConnectFloat64Datum value) => value.Value,
        (SimConnectValueKind.Int32, SimConnectInt32Datum value) => value.Value,
        (SimConnectValueKind.String32, SimConnectString32Datum value) => value.Value,
        (SimConnectValueKind.String256, SimConnectString256Datum value) => value.Value,
        _ => null
    };

    private void Write(SimSample sample)
    {
        lock (_samples)
        {
            _samples.Enqueue(sample);
        }
    }

    private bool TryRead(out SimSample sample)
    {
        lock (_samples)
        {
            if (_samples.Count == 0)
            {
                sample = default!;
                return false;
            }

            sample = _samples.Dequeue();
            return true;
        }
    }

    /// <summary>
    /// Holds the last value received for each variable, keyed by exact ordinal name. `ToSample`
    /// converts these into typed snapshot fields, returning null for anything never received.
    /// </summary>
    private sealed class LatestValues
    {
        private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

        public void Set(string name, object? value) => _values[name] = value;

        /// <summary>
        /// Each name used here must match a variable name exactly, including any `:index` suffix,
        /// or the field stays null.
        /// </summary>
        public SimSample ToSample(long t, bool paused, IReadOnlyList<SimFastSample> fastSamples) => new(
            t,
            Latitude: Double("PLANE LATITUDE"),
            Longitude: Double("PLANE LONGITUDE"),
            AltitudeFt: Double("PLANE ALTITUDE"),
            AltitudeAboveGroundFt: Double("PLANE ALT ABOVE GROUND"),
            GroundSpeedKt: Double("GROUND VELOCITY"),
            HeadingTrue: Double("PLANE HEADING DEGREES TRUE"),
            VerticalSpeedFpm: Double("VERTICAL SPEED"),
            OnGround: Bool("SIM ON GROUND"),
            FuelTotalQuantityWeightKg: Double("FUEL TOTAL QUANTITY WEIGHT"),
            TotalWeightKg: Double("TOTAL WEIGHT"),
            EmptyWeightKg: Double("EMPTY WEIGHT"),
            Title: Text("TITLE"),
            AtcType: Text("ATC TYPE"),
            AtcModel: Text("ATC MODEL"),
            AtcId: Text("ATC ID"),
            SimulationRate: Double("SIMULATION RATE"),
            Paused: paused,
            Slew: Bool("IS SLEW ACTIVE"),
            Crashed: Bool("CRASH SEQUENCE"),
            TouchdownNormalVelocityFpm: Double("PLANE TOUCHDOWN NORMAL VELOCITY"),
            TouchdownG: Double("G FORCE"),
            EngineRunning: EnginesRunning() is > 0,
            PushbackState: Int("PUSHBACK STATE"),
            FastSamples: fastSamples,
            IndicatedAirspeedKt: Double("AIRSPEED INDICATED"),
            PressureAltitudeFt: Double("PRESSURE ALTITUDE"),
            AltitudeAboveGroundMinusCgFt: Double("PLANE ALT ABOVE GROUND MINUS CG"),
            PitchDeg: PitchDegrees(),
            BankDeg: BankDegrees(),
            GearPct: PercentFromRatio("GEAR TOTAL PCT EXTENDED"),
            FlapsLeftPct: Double("TRAILING EDGE FLAPS LEFT PERCENT"),
            FlapsRightPct: Double("TRAILING EDGE FLAPS RIGHT PERCENT"),
            FlapsIdx: Int("FLAPS HANDLE INDEX"),
            SpoilersPct: Double("SPOILERS HANDLE POSITION"),
            LightLanding: Bool("LIGHT LANDING"),
            LightStrobe: Bool("LIGHT STROBE"),
            LightBeacon: Bool("LIGHT BEACON"),
            LightNav: Bool("LIGHT NAV"),
            LightTaxi: Bool("LIGHT TAXI"),
            LightLogo: Bool("LIGHT LOGO"),
            Autopilot: Bool("AUTOPILOT MASTER"),
            EnginesRunning: EnginesRunning(),
            ParkingBrake: Bool("BRAKE PARKING POSITION"),
            OnRunway: Bool("ON ANY RUNWAY"),
            Xpdr: Int("TRANSPONDER STATE:1"),
            Stall: Bool("STALL WARNING"),
            StallRaw: Int("STALL WARNING"),
            Overspeed: Bool("OVERSPEED WARNING"),
            Reversers: Reversers(),
            WindKt: Double("AMBIENT WIND VELOCITY"),
            WindDirDeg: Double("AMBIENT WIND DIRECTION"),
            QnhMb: Double("KOHLSMAN SETTING MB"),
            SeaLevelMb: Double("SEA LEVEL PRESSURE"),
            VisibilityM: Double("AMBIENT VISIBILITY"),
            Precip: Int("AMBIENT PRECIP STATE"),
            SurfaceCondition: Int("SURFACE CONDITION"),
            FuelFlowKgH: FuelFlowKgH(),
            DesignSpeedVs0Kt: PositiveOrNull("DESIGN SPEED VS0"),
            DesignSpeedVs1Kt: PositiveOrNull("DESIGN SPEED VS1"),
            DesignSpeedClimbKt: PositiveOrNull("DESIGN SPEED CLIMB"),
            NavHasGlideSlope: Bool("NAV HAS GLIDE SLOPE:1"),
            NavHasLocalizer: Bool("NAV HAS LOCALIZER:1"),
            NavGsi: Double("NAV GSI:1"),
            NavCdi: Double("NAV CDI:1"),
            FlapsMax: Int("FLAPS NUM HANDLE POSITIONS"),
            Squawk: Squawk(),
            ThrottlePct: Double("GENERAL ENG THROTTLE LEVER POSITION:1"));

        /// <summary>
        /// Treats the transponder code as BCD, one decimal digit per 4-bit group. Example: 0x1200
        /// (4608) gives 1*1000 + 2*100 + 0*10 + 0 = 1200.
        /// </summary>
        private int? Squawk()
        {
            var bcd = Int("TRANSPONDER CODE:1");
            if (bcd is null)
            {
                return null;
            }

            var value = (int)bcd;
            return ((value >> 12) & 0x0F) * 1000 +
                   ((value >> 8) & 0x0F) * 100 +
                   ((value >> 4) & 0x0F) * 10 +
                   (value & 0x0F);
        }

        /// <summary>
        /// Integer values are widened to double; strings and nulls give null.
        /// </summary>
        private double? Double(string name) => _values.TryGetValue(name, out var value) switch
        {
            true when value is double number => number,
            true when value is int number => number,
            _ => null
        };

        /// <summary>
        /// An integer is true when nonzero, and a double when its magnitude exceeds
        /// `double.Epsilon`.
        /// </summary>
        private bool? Bool(string name) => _values.TryGetValue(name, out var value) switch
        {
            true when value is int number => number != 0,
            true when value is double number => Math.Abs(number) > double.Epsilon,
            _ => null
        };

        /// <summary>
        /// Doubles are truncated toward zero: 2.9 gives 2 and -2.9 gives -2.
        /// </summary>
        private int? Int(string name) => _values.TryGetValue(name, out var value) switch
        {
            true when value is int number => number,
            true when value is double number => (int)number,
            _ => null
        };

        private string? Text(string name) => _values.TryGetValue(name, out var value)
            ? value as string
            : null;

        /// <summary>
        /// Counts engines 1 to 8 that reported a combustion flag and how many of them are running.
        /// It returns null when none reported; for example, engines 1 and 2 reported with one
        /// running gives 1. `ToSample` derives `EngineRunning` from a result above 0.
        /// </summary>
        private int? EnginesRunning()
        {
            var count = 0;
            var running = 0;
            for (var eng = 1; eng <= 8; eng++)
            {
                var flag = Bool($"GENERAL ENG COMBUSTION:{eng}");
                if (flag is null)
                {
                    continue;
                }

                count++;
                if (flag == true)
                {
                    running++;
                }
            }

            return count == 0 ? null : running;
        }

        /// <summary>
        /// Returns true as soon as any of units 1 to 4 is above 1 percent. It returns false if some
        /// reported but none exceeded that, and null if none reported.
        /// </summary>
        private bool? Reversers()
        {
            var any = false;
            for (var unitNumber = 1; unitNumber <= 4; unitNumber++)
            {
                var percent = Double($"TURB ENG REVERSE NOZZLE PERCENT:{unitNumber}");
                if (percent is null)
                {
                    continue;
                }

                any = true;
                if (percent > 1)
                {
                    return true;
                }
            }

            return any ? false : null;
        }

        /// <summary>
        /// Sums pounds per hour over engines 1 to 8 and converts at 0.45359237 kg per pound.
        /// Example: 1000 + 1000 pph gives about 907.18 kg/h. It returns null only if no engine
        /// reported.
        /// </summary>
        private double? FuelFlowKgH()
        {
            var sum = 0.0;
            var anyData = false;
            for (var eng = 1; eng <= 8; eng++)
            {
                var pph = Double($"ENG FUEL FLOW PPH:{eng}");
                if (pph is null)
                {
                    continue;
                }

                anyData = true;
                sum += pph.Value;
            }

            return anyData ? sum * 0.45359237 : null;
        }

        private double? PitchDegrees()
        {
            var pitch = Double("PLANE PITCH DEGREES");
            // The stored value is taken as radians and its sign is flipped. For example, 0.1 gives
            // about -5.73 degrees.
            return pitch is null ? null : -pitch.Value * 180 / Math.PI;
        }

        private double? BankDegrees()
        {
            var bank = Double("PLANE BANK DEGREES");
            // Converted from radians like pitch, but keeps its sign.
            return bank is null ? null : bank.Value * 180 / Math.PI;
        }

        private double? PositiveOrNull(string name)
        {
            var value = Double(name);
            // Zero and negative values become null, as well as missing ones.
            return value is > 0 ? value : null;
        }

        private double? PercentFromRatio(string name)
        {
            var ratio = Double(name);
            // Scales a 0–1 ratio to percent: 0.5 gives 50.
            return ratio is null ? null : ratio.Value * 100;
        }
    }
}

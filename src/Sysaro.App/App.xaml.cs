using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Queue;
using Sysaro.Sim.Msfs;
using Sysaro.Protocol.Sim;
using Sysaro.Sim.Msfs.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;


namespace Sysaro.App;

public partial class App : System.Windows.Application
{
    /// <summary>A link for a running instance is handed to it; otherwise this one starts, and opens later links too.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Only the first argument that starts with the scheme, in any letter case, is used.
        var link = e.Args.FirstOrDefault(arg => arg.StartsWith("sysaro://", StringComparison.OrdinalIgnoreCase));
        // When Send returns true, this process exits without opening a window, because StartupUri
        // is cleared before Shutdown.
        if (link is not null && DeepLink.Send(link))
        {
            StartupUri = null;
            Shutdown();
            return;
        }

        // Pending is set even when it is null.
        DeepLink.Pending = link;
        DeepLink.Register();
        // Later links are marshalled onto the UI dispatcher, and they are dropped if MainWindow is
        // not a MainWindow.
        DeepLink.Listen(message => Dispatcher.InvokeAsync(() => (MainWindow as MainWindow)?.OpenLink(message)));
        base.OnStartup(e);
    }
}

/// <summary>Watches the simulator and reports the flight while this app is running.</summary>
public sealed class AppFlightReporter : IAsyncDisposable
{
    private readonly SysaroApiClient _api;
    private readonly string _baseUrl;
    private readonly Func<MsfsSimConnectSource> _sourceFactory;
    /// <summary>
    /// One sampling plan is shared by all flights of this reporter; StartAsync does not recreate
    /// it.
    /// </summary>
    private readonly PositionSamplingPlan _samplingPlan = new();
    private CancellationTokenSource? _stop;
    private Task? _runTask;
    private MsfsSimConnectSource? _source;
    private QueuedFlightReporter? _reporter;
    /// <summary>
    /// Set while a flight is open on the server; FinishAsync clears it before ending the flight and
    /// restores it if ending fails.
    /// </summary>
    private string? _flightId;
    /// <summary>
    /// Simulator timestamps in milliseconds at which the engine or the beacon was first seen off;
    /// null while it is on or unknown.
    /// </summary>
    private long? _engineOffSinceT;
    private long? _beaconOffSinceT;
    private bool _wasAirborne;
    private bool _completed;
    private bool _crashed;
    private StreamWriter? _log;
    /// <summary>
    /// Sample time of the last logged line, used to space log lines at least 2000 ms apart.
    /// </summary>
    private long _lastLogT;

    public AppFlightReporter(SysaroApiClient api, string baseUrl, Func<MsfsSimConnectSource>? sourceFactory = null)
    {
        _api = api;
        _baseUrl = baseUrl;
        _sourceFactory = sourceFactory ?? (() => MsfsSimConnectSource.CreateWithEventHandle());
    }

    public event EventHandler<AppFlightStatus>? StatusChanged;
    /// <summary>
    /// Turns false once the loop finishes by itself, so StartAsync can begin the next flight
    /// without EndAsync.
    /// </summary>
    public bool IsRunning => _runTask is not null && !_runTask.IsCompleted;
    public string? FlightId => _flightId;

    /// <summary>True once the pilot declared an emergency for the running flight.</summary>
    public bool EmergencyDeclared { get; private set; }

    /// <summary>Declares an emergency and reports it now if the flight exists on the server.</summary>
    public async Task DeclareEmergencyAsync(string reason, CancellationToken cancellationToken = default)
    {
        // The flag is set even without a flight, but it is only sent when a flight id exists;
        // StartAsync resets it.
        EmergencyDeclared = true;
        if (_flightId is not null)
        {
            await _api.DeclareEmergencyAsync(_flightId, reason, cancellationToken);
        }
    }

    public async Task<StartFlightResponse> StartAsync(StartFlightRequest request, CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("A flight is already running.");
        }

        // Per-flight state is reset before the server call, so a failed start still leaves it
        // cleared.
        _wasAirborne = false;
        _engineOffSinceT = null;
        _beaconOffSinceT = null;
        _completed = false;
        _crashed = false;
        EmergencyDeclared = false;
        var started = await _api.StartFlightAsync(request, cancellationToken);
        _flightId = started.FlightId;
        var root = QueueRoot(_baseUrl, started.FlightId);
        var positions = await DiskBackedQueue<PositionPoint>.OpenAsync(Path.Combine(root, "positions.json"), cancellationToken);
        var events = await DiskBackedQueue<FlightEvent>.OpenAsync(Path.Combine(root, "events.json"), cancellationToken);
        _reporter = new QueuedFlightReporter(_api, started.FlightId, positions, events);
        OpenLog(started.FlightId);

        // The previous token source and simulator source are released before new ones replace
        // them.
        _stop?.Dispose();
        _stop = new CancellationTokenSource();
        if (_source is not null)
        {
            await _source.DisposeAsync();
        }

        _source = _sourceFactory();
        // The loop watches _stop.Token; Task.Run itself gets no token, so the loop always starts.
        _runTask = Task.Run(() => RunAsync(root, _stop.Token), CancellationToken.None);
        Publish("started", null, started.FlightId);
        return started;
    }

    /// <summary>Stops tracking, drains what is still queued and completes the flight.</summary>
    public async Task<EndFlightResponse?> EndAsync(string status, CancellationToken cancellationToken = default, string? reason = null)
    {
        if (_flightId is null)
        {
            return null;
        }

        _stop?.Cancel();
        if (_runTask is not null)
        {
            try
            {
                // Waits at most five seconds; a timeout or cancellation is swallowed and finishing
                // goes ahead anyway.
                await _runTask.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
            }
        }

        return await FinishAsync(status, cancellationToken, reason);
    }

    private async Task<EndFlightResponse?> FinishAsync(string status, CancellationToken cancellationToken, string? reason = null)
    {
        var flightId = _flightId;
        if (flightId is null)
        {
            return null;
        }

        // Clearing the id first makes a later EndAsync or FinishAsync return null instead of
        // ending the flight twice.
        _flightId = null;
        CloseLog();
        try
        {
            if (_reporter is not null)
            {
                // One 20-second deadline covers both drains, and each drain runs at most 60
                // rounds; a flush that returns null ends its loop.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                var rounds = 0;
                while (rounds++ < 60 && DateTime.UtcNow < deadline && await _reporter.FlushPositionsOnceAsync(100, TimeSpan.FromMilliseconds(2100), cancellationToken) is not null)
                {
                }

                rounds = 0;
                // Events are drained only after positions have been drained.
                while (rounds++ < 60 && DateTime.UtcNow < deadline && await _reporter.FlushEventsOnceAsync(cancellationToken) is not null)
                {
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed flush is reported, but the flight is still ended on the server.
            Publish("some positions could not be sent: " + exception.Message, true, flightId);
        }

        EndFlightResponse ended;
        try
        {
            ended = await _api.EndFlightAsync(flightId, status, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken, reason);
        }
        catch
        {
            // Not ended on the server: the flight stays open for another try.
            _flightId = flightId;
            throw;
        }

        Publish("ended", null, flightId, ended.Flight.Flags, ended.Flight.Summary?.Rating);
        return ended;
    }

    public async ValueTask DisposeAsync()
    {
        // Unlike EndAsync, this waits for the loop with no timeout.
        _stop?.Cancel();
        if (_runTask is not null)
        {
            await _runTask;
        }

        CloseLog();
        if (_source is not null)
        {
            await _source.DisposeAsync();
        }
    }

    private async Task RunAsync(string root, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A new reader is built on each pass, because _source is replaced after a
                // connection failure.
                var reader = new SimTelemetryReader(_source!);
                await foreach (var frame in reader.ReadFramesAsync(cancellationToken))
                {
                    await ProcessFrameAsync(frame, cancellationToken);
                    if (_completed || _crashed)
                    {
                        // The aircraft rolled to a stop after the final landing, or crashed:
                        // finish the flight by itself, then release the watch so the next
                        // flight is picked up automatically.
                        var finished = _crashed ? "crashed" : "completed";
                        // CancellationToken.None lets this self-finish complete even if a stop is
                        // requested meanwhile; the queue folder is deleted only on this path.
                        await FinishAsync(finished, CancellationToken.None);
                        Cleanup(root);
                        return;
                    }
                }

                // When the frame stream ends without an error, the loop exits and does not
                // reconnect.
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any other failure disposes the source, waits three seconds and creates a new one
                // before the next pass.
                Publish("simulator connection lost, trying again: " + exception.Message, false, _flightId);
                try
                {
                    if (_source is not null)
                    {
                        await _source.DisposeAsync();
                    }

                    // The delay observes the token, so a stop during the wait exits the loop.
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                    _source = _sourceFactory();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception reconnectException)
                {
                    Publish("simulator not reachable: " + reconnectException.Message, false, _flightId);
                }
            }
        }
    }

    private async Task ProcessFrameAsync(SimTelemetryFrame frame, CancellationToken cancellationToken)
    {
        if (_reporter is null)
        {
            return;
        }

        LogSample(frame.Sample);
        // The plan decides from time, ground state, ground speed and height above ground whether
        // this position is queued.
        if (_samplingPlan.ShouldQueue(
                frame.Position.T,
                frame.Position.OnGround,
                frame.Position.GsKt,
                frame.Position.AglFt))
        {
            await _reporter.QueuePositionAsync(frame.Position, cancellationToken);
        }

        TouchdownInfo? touchdown = null;
        // Every event is queued; if a frame has several touchdowns, the last one builds the
        // report.
        foreach (var flightEvent in frame.Events)
        {
            if (flightEvent.Type == "touchdown")
            {
                touchdown = BuildTouchdown(flightEvent, frame.Sample);
            }

            await _reporter.QueueEventAsync(flightEvent, cancellationToken);
            // The crash flag stays set until the next StartAsync.
            _crashed |= flightEvent.Type == "crash";
        }

        // One position batch of up to 100 is sent per frame, while events are flushed until none
        // remain. Event flags override position flags with the same key: positions {a:1} and
        // events {a:2,b:1} give {a:2,b:1}.
        var positions = await _reporter.FlushPositionsOnceAsync(100, TimeSpan.FromMilliseconds(2100), cancellationToken);
        var flags = positions?.Flags;
        while (await _reporter.FlushEventsOnceAsync(cancellationToken) is { } eventsResult)
        {
            flags = MergeFlags(flags, eventsResult.Flags);
        }

        if (frame.Sample.OnGround == false)
        {
            // A landing is only final once the aircraft rolls to a stop with the engines or the beacon off for 30 s.
            _wasAirborne = true;
        }

        // A null reading takes the else branch and restarts the timer, as does a true one.
        if (frame.Sample.EngineRunning == false)
        {
            _engineOffSinceT ??= frame.Sample.T;
        }
        else
        {
            _engineOffSinceT = null;
        }

        if (frame.Sample.LightBeacon == false)
        {
            _beaconOffSinceT ??= frame.Sample.T;
        }
        else
        {
            _beaconOffSinceT = null;
        }

        // A missing ground speed becomes double.MaxValue, so the aircraft does not count as
        // stationary.
        var stationary = frame.Sample.OnGround == true && (frame.Sample.GroundSpeedKt ?? double.MaxValue) < 1;
        // Example: the engine is first seen off at T=100000 while stopped on the ground, and at
        // T=130000 the difference of 30000 meets the limit, so the flight completes. This happens
        // only after an airborne frame.
        _completed = _wasAirborne && stationary &&
                     ((_engineOffSinceT is not null && frame.Sample.T - _engineOffSinceT >= 30_000) ||
                      (_beaconOffSinceT is not null && frame.Sample.T - _beaconOffSinceT >= 30_000));
        // Every frame reports the simulator as connected.
        Publish(Describe(frame), true, _flightId, flags, null, frame.Position, frame.Sample, touchdown);
    }

    private void Publish(
        string message,
        bool? simulatorConnected,
        string? flightId,
        IReadOnlyDictionary<string, int>? flags = null,
        FlightRating? rating = null,
        PositionPoint? lastSample = null,
        SimSample? simSample = null,
        TouchdownInfo? touchdown = null)
    {
        StatusChanged?.Invoke(this, new AppFlightStatus(message, simulatorConnected, flightId, flags, rating, lastSample, simSample, touchdown));
    }

    /// <summary>The landing report for a touchdown event from the live sim data.</summary>
    internal static TouchdownInfo? BuildTouchdown(FlightEvent e, SimSample s)
    {
        // Accepts double, float, int, long or a JSON number; anything else, including numeric
        // strings, gives null.
        double? Num(object? v) => v is double d
                                  ? d
                                  : v is float f
                                      ? f
                                      : v is int i
                                          ? i
                                          : v is long l
                                              ? l
                                              : v is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Number } j
                                                  ? j.GetDouble()
                                                  : null;
        // Headwind is wind·cos(direction − heading). Example: 10 kt from 30° on heading 0° gives
        // 8.7 headwind and 10·sin30° = 5.0 crosswind. A missing wind speed, direction or heading
        // yields null.
        double? headwind = s.WindKt is { } wind && s.WindDirDeg is { } dir && s.HeadingTrue is { } heading
            ? Math.Round(wind * Math.Cos((dir - heading) * Math.PI / 180d), 1)
            : null;
        double? crosswind = s.WindKt is { } wind2 && s.WindDirDeg is { } dir2 && s.HeadingTrue is { } heading2
            ? Math.Round(wind2 * Math.Sin((dir2 - heading2) * Math.PI / 180d), 1)
            : null;
        // Vertical speed and g-load come from the event's "fpm" and "g" data; a missing key gives
        // null.
        return new TouchdownInfo(
            e.T,
            Num(e.Data?.GetValueOrDefault("fpm")),
            Num(e.Data?.GetValueOrDefault("g")),
            s.WindKt,
            s.WindDirDeg,
            headwind,
            crosswind);
    }

    /// <summary>
    /// The offset is zero, so the clock time is UTC; a null ground speed or altitude prints as
    /// empty.
    /// </summary>
    private static string Describe(SimTelemetryFrame frame) =>
        $"{DateTimeOffset.FromUnixTimeMilliseconds(frame.Sample.T):HH:mm:ss} {frame.Sample.Latitude:0.00000},{frame.Sample.Longitude:0.00000} gs {frame.Sample.GroundSpeedKt:0} alt {frame.Sample.AltitudeFt:0}";

    /// <summary>
    /// Returns current unchanged when next is null or empty; otherwise it builds a new dictionary,
    /// so neither input is modified.
    /// </summary>
    private static IReadOnlyDictionary<string, int>? MergeFlags(
        IReadOnlyDictionary<string, int>? current,
        IReadOnlyDictionary<string, int>? next)
    {
        if (next is null || next.Count == 0)
        {
            return current;
        }

        var merged = current is null
            ? new Dictionary<string, int>(StringComparer.Ordinal)
            : new Dictionary<string, int>(current, StringComparer.Ordinal);
        foreach (var (flag, n) in next)
        {
            merged[flag] = n;
        }

        return merged;
    }

    /// <summary>
    /// Any failure here turns logging off for the flight, and the flight continues without it.
    /// </summary>
    private void OpenLog(string flightId)
    {
        // One readable line every ~2s: the raw simulator values as JSON.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysaroApp", "flightlog");
            Directory.CreateDirectory(dir);

            // Keep the seven newest logs, remove the older ones.
            foreach (var old in new DirectoryInfo(dir).GetFiles("*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Skip(7))
            {
                old.Delete();
            }

            // The name holds the UTC start time and the flight id, and each line is flushed as it
            // is written.
            _log = new StreamWriter(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{flightId}.jsonl"), append: true) { AutoFlush = true };
            // Resetting to zero lets the first sample be logged as soon as its time is at least
            // 2000.
            _lastLogT = 0;
        }
        catch
        {
            _log = null;
        }
    }

    private void LogSample(SimSample sample)
    {
        try
        {
            if (_log is null || sample.T - _lastLogT < 2000)
            {
                return;
            }

            _lastLogT = sample.T;
            // The copy omits FastSamples; logging errors are swallowed so they never affect
            // reporting.
            _log.WriteLine(JsonSerializer.Serialize(sample with { FastSamples = null }));
        }
        catch
        {
        }
    }

    private void CloseLog()
    {
        try
        {
            _log?.Dispose();
        }
        catch
        {
        }

        _log = null;
    }

    /// <summary>
    /// Trailing slashes are trimmed so that "…/" and "…" share one folder; hex turns the URL into a
    /// safe folder name, for example "ab" becomes "6162".
    /// </summary>
    private static string QueueRoot(string baseUrl, string flightId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SysaroApp",
        "wpf-flight",
        Convert.ToHexString(Encoding.UTF8.GetBytes(baseUrl.TrimEnd('/'))),
        flightId);

    private static void Cleanup(string root)
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }
}

/// <summary>
/// One status snapshot; messages that do not come from a frame leave the position, sample and
/// touchdown fields null.
/// </summary>
public sealed record AppFlightStatus(
    string Message,
    bool? SimulatorConnected,
    string? FlightId,
    IReadOnlyDictionary<string, int>? Flags,
    FlightRating? Rating,
    PositionPoint? LastSample = null,
    SimSample? SimSample = null,
    TouchdownInfo? Touchdown = null);

/*
 * Turns each JSON message the page posts into a call on this host, and sends every answer back
 * through the transport as an object with a type field. DispatchAsync picks the handler from the
 * message's type. API calls go to the server over the shared HttpClient, with the token read once
 * from the token store. Flight commands go to a reporter that is built on first use on top of an
 * API client, which is itself built on first use from that token. Pairing and unpairing replace
 * the token and drop both cached objects, so the next call rebuilds them. Flight statuses from the
 * reporter are posted back to the creating thread, forwarded to the page and copied into the
 * cached simulator state.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Sysaro.Protocol;
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Security;
using Sysaro.Sim.Msfs;
using Sysaro.Sim.Msfs.SimConnect;

namespace Sysaro.App.Bridge;

/// <summary>Everything the airline's page can ask of the program: each message from the page becomes a call here,
/// and every answer goes back through the transport.</summary>
public sealed class BridgeHost : IBridgeHost
{
    /// <summary>
    /// Web defaults use camelCase names and match case-insensitively, so the page's startFlight
    /// fields map onto StartFlightRequest properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IBridgeTransport _transport;
    private readonly AppSettings _settings;
    private readonly ITokenStore _tokenStore;
    private readonly HttpClient _http;
    private readonly Action<bool> _setOverlay;
    private readonly Action _toggleFullscreen;
    private readonly Action _exit;
    /// <summary>
    /// Captured when the host is constructed, so it is the constructing thread's context. It is
    /// null when that thread has none, and statuses are then forwarded on the reporter's thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly HoppieClient _hoppie = new();
    /// <summary>
    /// This flag tells "not read yet" apart from "read and absent". A null _token with this flag
    /// set means no token is stored, and the store is not asked again.
    /// </summary>
    private bool _tokenRead;
    private string? _token;
    /// <summary>
    /// _api and _reporter are built on first use and cleared together by UseTokenAsync whenever the
    /// token changes.
    /// </summary>
    private SysaroApiClient? _api;
    private AppFlightReporter? _reporter;
    private PairingState? _pairing;
    /// <summary>
    /// Starts as "unknown" until RecheckSimAsync or a flight status with a connection value
    /// replaces it.
    /// </summary>
    private SimState _sim = new("unknown");

    public BridgeHost(
        IBridgeTransport transport,
        AppSettings settings,
        ITokenStore tokenStore,
        HttpClient http,
        Action<bool> setOverlay,
        Action toggleFullscreen,
        Action exit)
    {
        _transport = transport;
        _settings = settings;
        _tokenStore = tokenStore;
        _http = http;
        _setOverlay = setOverlay;
        _toggleFullscreen = toggleFullscreen;
        _exit = exit;
    }

    /// <summary>Each status of the flight being reported, for the overlay.</summary>
    public event EventHandler<AppFlightStatus>? FlightStatusChanged;

    /// <summary>The reporter of the current token, if one was needed yet.</summary>
    public AppFlightReporter? Reporter => _reporter;

    /// <summary>Reads a message from the page and calls the member its <c>type</c> names; an unknown type is ignored.</summary>
    public async Task DispatchAsync(string json, CancellationToken cancellationToken)
    {
        try
        {
            // Invalid JSON throws here and is reported to the page as an error message by the
            // catch below.
            var message = JsonDocument.Parse(json).RootElement;
            // Missing or wrongly typed fields fall back to defaults rather than throwing. For
            // example, {"type":"endFlight"} ends the flight as "completed" with a null reason, and
            // a body of JSON null counts as no body.
            var task = Text(message, "type") switch
            {
                "api" => HandleApiAsync(Text(message, "id") ?? "", Text(message, "method") ?? "GET", Text(message, "path") ?? "",
                    message.TryGetProperty("body", out var body) && body.ValueKind != JsonValueKind.Null ? body : null, cancellationToken),
                "startFlight" => StartFlightAsync(message, cancellationToken),
                "endFlight" => EndFlightAsync(Text(message, "status") ?? "completed", Text(message, "reason"), cancellationToken),
                "emergency" => DeclareEmergencyAsync(cancellationToken),
                "recheckSim" => RecheckSimAsync(cancellationToken),
                "update" => UpdateAsync(Text(message, "kind") ?? "", cancellationToken),
                "hoppie" => HoppieAsync(Text(message, "kind") ?? "", message, cancellationToken),
                "openExternal" => OpenExternalAsync(Text(message, "url") ?? "", cancellationToken),
                "overlay" => SetOverlayAsync(Flag(message, "show") == true, cancellationToken),
                "fullscreen" => ToggleFullscreenAsync(cancellationToken),
                "getSettings" => SendSettingsAsync(cancellationToken),
                "setSettings" => SetSettingsAsync(message, cancellationToken),
                "pair" => StartPairingAsync(cancellationToken),
                "unpair" => UnpairAsync(cancellationToken),
                "exit" => ExitAppAsync(cancellationToken),
                _ => Task.CompletedTask,
            };
            // Awaiting inside the try lets an exception from any handler become an error message
            // for the page.
            await task;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates; every other failure reaches the page as {type:"error",
            // message}.
            await _transport.SendAsync(new { type = "error", message = exception.Message }, cancellationToken);
        }
    }

    /// <summary>
    /// The answer carries the page's id, so the page can match each apiResult to its request even
    /// when several are in flight.
    /// </summary>
    public async Task HandleApiAsync(string id, string method, string path, JsonElement? body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // With no stored token the request goes out without Authorization, so calls that need
            // none still work.
            var token = await TokenAsync(cancellationToken);
            // The relative path is resolved against the HttpClient's BaseAddress. An empty method
            // string makes HttpMethod throw, which the catch turns into status 0.
            using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(path, UriKind.Relative));
            request.Headers.TryAddWithoutValidation("X-Client-Version", ProtocolDefaults.ClientVersion);
            if (token is not null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            if (body is { } content)
            {
                request.Content = new StringContent(content.GetRawText(), Encoding.UTF8, "application/json");
            }

            // A non-success status does not throw; it is passed on to the page with its body like
            // any other response.
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // No answer from the server: the page still gets one for this id.
            await SendApiResultAsync(id, 0, new ErrorResponse(exception.Message), cancellationToken);
            // Status 0 stands for "no HTTP response", which no real status code uses.
            return;
        }

        // The response is disposed only after its body has been read.
        using var _ = response;
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonElement? json;
        try
        {
            // An empty body or a body that is not JSON gives a null body while the status still
            // goes through. For example, a 502 with an HTML page reaches the page as status 502
            // with no body.
            json = text.Length == 0 ? null : JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException)
        {
            json = null;
        }

        await SendApiResultAsync(id, (int)response.StatusCode, json!, cancellationToken);
    }

    public Task SendApiResultAsync(string id, int status, object body, CancellationToken cancellationToken) =>
        _transport.SendAsync(new { type = "apiResult", id, status, body }, cancellationToken);

    public async Task StartFlightAsync(JsonElement message, CancellationToken cancellationToken)
    {
        // The whole message, type field included, is deserialized; fields that StartFlightRequest
        // does not declare are ignored.
        var request = message.Deserialize<StartFlightRequest>(JsonOptions)!;
        // The first flight command builds the reporter, and with it the API client and the token
        // read.
        await (await ReporterAsync(cancellationToken)).StartAsync(request, cancellationToken);
    }

    public async Task EndFlightAsync(string status, string? reason, CancellationToken cancellationToken) =>
        await (await ReporterAsync(cancellationToken)).EndAsync(status, cancellationToken, reason);

    public async Task DeclareEmergencyAsync(CancellationToken cancellationToken) =>
        await (await ReporterAsync(cancellationToken)).DeclareEmergencyAsync("declared by the pilot", cancellationToken);

    /// <summary>
    /// Opens a SimConnect source only for this probe and waits at most five seconds for a single
    /// sample.
    /// </summary>
    public async Task RecheckSimAsync(CancellationToken cancellationToken)
    {
        SimSample? first = null;
        await using (var source = MsfsSimConnectSource.CreateWithEventHandle())
        {
            // Linked, so a cancelled page request also stops the wait, while the five-second
            // timeout cancels only this probe.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                await foreach (var sample in source.ReadSamplesAsync(wait.Token))
                {
                    first = sample;
                    // Breaking out ends the enumeration, and leaving the await using block
                    // disposes the source.
                    break;
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // No simulator, or no sample in time.
            }
        }

        // A timeout and a failed connection both leave first null and show as disconnected; only
        // the caller's own cancellation escapes the catch above.
        _sim = first is null ? new SimState("disconnected") : new SimState("connected", first.Title);
        await SendStateAsync("sim", _sim, cancellationToken);
    }

    public async Task UpdateAsync(string kind, CancellationToken cancellationToken)
    {
        // A kind not listed below sends nothing.
        switch (kind)
        {
            case "pairing":
                var token = await TokenAsync(cancellationToken);
                // While StartPairingAsync runs, _pairing holds the pending code and expiry, so a
                // page that asks again sees them. Otherwise the state only reflects whether a
                // token exists.
                await SendStateAsync(kind, _pairing ?? new PairingState(token is null ? "unpaired" : "paired"), cancellationToken);
                break;
            case "server":
            case "pilot":
                HelloResponse? hello = null;
                var status = "unpaired";
                // Without a token, the server state is "unpaired" and the pilot name is null, and
                // the server is not called.
                if (await TokenAsync(cancellationToken) is not null)
                {
                    try
                    {
                        // Any failure other than cancellation, such as a network error or a server
                        // error, makes the state "offline" and leaves the pilot name null. Both
                        // kinds make this same call and each sends only its own part.
                        hello = await (await ApiAsync(cancellationToken)).HelloAsync(cancellationToken);
                        status = "online";
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        status = "offline";
                    }
                }

                await SendStateAsync(kind, kind == "server" ? new ServerState(status) : (object)new PilotState(hello?.Pilot.Name), cancellationToken);
                break;
            case "sim":
                await SendStateAsync(kind, _sim, cancellationToken);
                break;
        }
    }

    public async Task HoppieAsync(string kind, JsonElement message, CancellationToken cancellationToken)
    {
        // A missing logon is passed on as an empty string rather than null.
        var logon = Text(message, "logon") ?? "";
        // Every kind other than "telex" is treated as a check.
        var (ok, answer) = kind == "telex"
            ? await _hoppie.TelexAsync(logon, _settings.HoppieFrom, Text(message, "to") ?? "", Text(message, "text") ?? "", cancellationToken)
            : await _hoppie.CheckAsync(logon, _settings.HoppieFrom, cancellationToken);
        // The kind is echoed back so the page can tell a telex result from a check result.
        await _transport.SendAsync(new { type = "hoppie", kind, ok, message = answer }, cancellationToken);
    }

    public Task OpenExternalAsync(string url, CancellationToken cancellationToken)
    {
        // Only absolute http or https addresses are opened; any other string is ignored without a
        // reply.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // UseShellExecute hands the address to the system's default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        return Task.CompletedTask;
    }

    public async Task SetOverlayAsync(bool show, CancellationToken cancellationToken)
    {
        // The choice is saved before the window changes, so it is still in place at the next
        // start.
        _settings.ShowSimOverlay = show;
        await AppSettingsStore.SaveAsync(_settings, cancellationToken);
        _setOverlay(show);
    }

    public Task ToggleFullscreenAsync(CancellationToken cancellationToken)
    {
        _toggleFullscreen();
        return Task.CompletedTask;
    }

    public Task SendSettingsAsync(CancellationToken cancellationToken) =>
        _transport.SendAsync(new { type = "settings", settings = _settings }, cancellationToken);

    /// <summary>Changes the settings the message names and keeps the others; a new base address takes effect at the next start.</summary>
    public async Task SetSettingsAsync(JsonElement message, CancellationToken cancellationToken)
    {
        // Each field keeps its old value when the message lacks it or gives the wrong JSON type.
        // For example, {"showSimOverlay":false} changes only that flag.
        _settings.BaseUrl = Text(message, "baseUrl") ?? _settings.BaseUrl;
        _settings.StartWithWindows = Flag(message, "startWithWindows") ?? _settings.StartWithWindows;
        _settings.ShowSimOverlay = Flag(message, "showSimOverlay") ?? _settings.ShowSimOverlay;
        _settings.HoppieFrom = Text(message, "hoppieFrom") ?? _settings.HoppieFrom;
        await AppSettingsStore.SaveAsync(_settings, cancellationToken);
        // The registry is touched only on Windows; on other systems only the settings file
        // changes.
        if (OperatingSystem.IsWindows())
        {
            // Values under this key in the current user's hive are run when that user logs on.
            // CreateSubKey opens the key if it already exists.
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (_settings.StartWithWindows && Environment.ProcessPath is { } exe)
            {
                // The path is quoted so a path containing spaces stays one command.
                run.SetValue("SysaroApp", $"\"{exe}\"");
            }
            else
            {
                // Not throwing on a missing value lets start-with-Windows be turned off when it
                // was never on.
                run.DeleteValue("SysaroApp", throwOnMissingValue: false);
            }
        }

        // Sends back the full settings as saved, so the page shows what now applies.
        await SendSettingsAsync(cancellationToken);
    }

    /// <summary>Starts pairing with the machine's name and polls until a token comes or the code expires.</summary>
    public async Task StartPairingAsync(CancellationToken cancellationToken)
    {
        // A client without a token is enough here, since the pairing calls send no Authorization.
        var api = new SysaroApiClient(_http);
        var start = await api.StartPairingAsync(Environment.MachineName, cancellationToken);
        // The expiry is worked out locally from the server's seconds; 600 gives now plus ten
        // minutes, sent to the page as Unix milliseconds.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresInSeconds);
        _pairing = new PairingState("pending", start.UserCode, expiresAt.ToUnixTimeMilliseconds());
        await SendStateAsync("pairing", _pairing, cancellationToken);
        try
        {
            // Each round waits PollSeconds and then polls. With 600 seconds and 2-second polling
            // that is at most about 300 polls. A poll without a token means still pending.
            while (DateTimeOffset.UtcNow < expiresAt)
            {
                await Task.Delay(TimeSpan.FromSeconds(start.PollSeconds), cancellationToken);
                var poll = await api.PollPairingAsync(start.DeviceCode, cancellationToken);
                if (poll.Token is { } token)
                {
                    // The token is stored first and then made current, which also drops the client
                    // and reporter built for the old token.
                    await _tokenStore.SaveTokenAsync(token, cancellationToken);
                    await UseTokenAsync(token);
                    await SendStateAsync("pairing", new PairingState("paired"), cancellationToken);
                    await SendStateAsync("pilot", new PilotState(poll.Pilot?.Name), cancellationToken);
                    return;
                }
            }
        }
        finally
        {
            // Runs on success, expiry, cancellation or error, so afterwards UpdateAsync("pairing")
            // reports only whether a token exists.
            _pairing = null;
        }

        // Reached only when the code expired with no token.
        await SendStateAsync("pairing", new PairingState("expired"), cancellationToken);
    }

    public async Task UnpairAsync(CancellationToken cancellationToken)
    {
        await _tokenStore.DeleteTokenAsync(cancellationToken);
        // Passing null also marks the token as read, so the store is not asked again for the
        // deleted token.
        await UseTokenAsync(null);
        await SendStateAsync("pairing", new PairingState("unpaired"), cancellationToken);
    }

    public Task ExitAppAsync(CancellationToken cancellationToken)
    {
        _exit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The store is read at most once. If the read throws, the flag stays unset and the next call
    /// tries again.
    /// </summary>
    private async Task<string?> TokenAsync(CancellationToken cancellationToken)
    {
        if (!_tokenRead)
        {
            _token = await _tokenStore.ReadTokenAsync(cancellationToken);
            _tokenRead = true;
        }

        return _token;
    }

    private async Task<SysaroApiClient> ApiAsync(CancellationToken cancellationToken) =>
        _api ??= new SysaroApiClient(_http, await TokenAsync(cancellationToken));

    private async Task<AppFlightReporter> ReporterAsync(CancellationToken cancellationToken)
    {
        if (_reporter is null)
        {
            // The reporter takes the base address as it stands when the reporter is built.
            _reporter = new AppFlightReporter(await ApiAsync(cancellationToken), _settings.BaseUrl);
            // Removed in UseTokenAsync before the old reporter is disposed.
            _reporter.StatusChanged += OnFlightStatus;
        }

        return _reporter;
    }

    /// <summary>A new token: the client and the reporter of the old one are let go.</summary>
    private async Task UseTokenAsync(string? token)
    {
        // Setting the flag means a null token here counts as a known "no token", not as unread.
        _token = token;
        _tokenRead = true;
        _api = null;
        if (_reporter is { } old)
        {
            // The field is cleared before the await, so a ReporterAsync call during disposal
            // builds a new reporter instead of returning the old one. Unsubscribing first keeps
            // statuses raised during disposal from reaching the page.
            _reporter = null;
            old.StatusChanged -= OnFlightStatus;
            await old.DisposeAsync();
        }
    }

    /// <summary>Statuses come from the reporter's own thread; they reach the page on the thread that made the host.</summary>
    private void OnFlightStatus(object? sender, AppFlightStatus status)
    {
        if (_context is null)
        {
            Forward(status);
        }
        else
        {
            // Post queues the forward and returns at once, so the reporter's thread is not held up
            // by the page.
            _context.Post(_ => Forward(status), null);
        }
    }

    /// <summary>
    /// It is async void because it runs from a posted callback. An exception escaping it would be
    /// raised on the context, so every exception is caught and only logged.
    /// </summary>
    private async void Forward(AppFlightStatus status)
    {
        try
        {
            await _transport.SendAsync(new { type = "flight", status });
            // A status without a connection value leaves the cached simulator state as it is.
            if (status.SimulatorConnected is { } connected)
            {
                // When the sample has no title, the last known aircraft title is kept.
                var sim = connected ? new SimState("connected", status.SimSample?.Title ?? _sim.AircraftTitle) : new SimState("disconnected");
                // Only a state that compares unequal to the cached one is stored and sent to the
                // page.
                if (sim != _sim)
                {
                    _sim = sim;
                    await SendStateAsync("sim", sim, CancellationToken.None);
                }
            }

            // The overlay event fires after the page has been told, on the same thread.
            FlightStatusChanged?.Invoke(this, status);
        }
        catch (Exception exception)
        {
            Debug.WriteLine("Flight status not forwarded: " + exception.Message);
        }
    }

    /// <summary>
    /// Every state reaches the page as {type, state}, where type names which part changed.
    /// </summary>
    private Task SendStateAsync(string type, object state, CancellationToken cancellationToken) =>
        _transport.SendAsync(new { type, state }, cancellationToken);

    /// <summary>
    /// A field that is a number, null or missing counts as absent.
    /// </summary>
    private static string? Text(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only the JSON literals true and false count; the string "true" gives null. A dispatched
    /// overlay message without show therefore hides the overlay.
    /// </summary>
    private static bool? Flag(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}

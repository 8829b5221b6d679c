/*
 * Exercises the desktop app's bridge, settings store, deep links, Hoppie client and flight
 * reporter against in-memory fakes. Bridge tests build a BridgeHost through Bridge, feed it raw
 * JSON strings with DispatchAsync, and read what it sent to the page from TestTransport.Sent,
 * while a TestHandler answers and records the HTTP side. Reporter tests read simulator data from a
 * feed file written by SimTests.UseFeed. Tests share process-wide state, the SIMCONNECT_FEED
 * variable and the file at AppSettingsStore.SettingsPath, which Dispose clears after each test.
 */
using System.Text.Json;
using Sysaro.App;
using Sysaro.App.Bridge;
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Security;
using Xunit;

namespace Sysaro.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because SimTests, in the same
/// collection, also sets SIMCONNECT_FEED.
/// </summary>
[Collection("Process environment")]
public class AppTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for feed files, deleted in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sysaro-app").FullName;

    public void Dispose()
    {
        // Clearing the feed variable and deleting the settings file means the next test starts
        // with no simulator feed and with default settings; the settings file is not inside _dir,
        // so deleting the folder alone would leave it behind.
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", null);
        if (File.Exists(AppSettingsStore.SettingsPath))
        {
            File.Delete(AppSettingsStore.SettingsPath);
        }

        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Plays the page side: each sent message is serialized with the web defaults, which use
    /// camelCase names, so tests look up properties by the names the page would see.
    /// </summary>
    private sealed class TestTransport : IBridgeTransport
    {
        public List<JsonElement> Sent { get; } = [];

        public Task SendAsync(object message, CancellationToken cancellationToken = default)
        {
            Sent.Add(JsonSerializer.SerializeToElement(message, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Keeps the token in memory; saving and deleting only set Token, so tests can check what
    /// pairing and unpairing did.
    /// </summary>
    private sealed class TestTokenStore(string? token) : ITokenStore
    {
        public string? Token { get; private set; } = token;

        public Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(Token);

        public Task SaveTokenAsync(string token, CancellationToken cancellationToken = default) => Task.FromResult(Token = token);

        public Task DeleteTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(Token = null);
    }

    /// <summary>
    /// Uses default settings, a token store holding "tok" unless told otherwise, and the handler's
    /// HttpClient; the three window callbacks do nothing here.
    /// </summary>
    private static (BridgeHost Host, TestTransport Transport, TestTokenStore Tokens) Bridge(TestHandler handler, string? token = "tok")
    {
        var transport = new TestTransport();
        var tokens = new TestTokenStore(token);
        var host = new BridgeHost(transport, new AppSettings(), tokens, handler.Client(), _ => { }, () => { }, () => { });
        return (host, transport, tokens);
    }

    /// <summary>
    /// Walks a dotted path such as "body.flightId" one property at a time; GetProperty throws on a
    /// missing name, which fails the test, and ToString gives strings as their text and booleans as
    /// True or False.
    /// </summary>
    private static string Of(JsonElement message, string path) =>
        path.Split('.').Aggregate(message, (element, name) => element.GetProperty(name)).ToString();

    [Fact]
    public async Task An_api_message_is_answered_with_its_id_status_and_body()
    {
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"flightId":"f1"}""", System.Net.HttpStatusCode.Created));
        var (host, transport, _) = Bridge(handler);

        await host.DispatchAsync("""{"type":"api","id":"7","method":"POST","path":"/api/client/flights/start","body":{"sim":"msfs"}}""", default);

        var result = Assert.Single(transport.Sent);
        // The reply echoes the request id, gives the HTTP status as a number (201 for Created) and
        // carries the parsed response body.
        Assert.Equal(["apiResult", "7", "201", "f1"], new[] { "type", "id", "status", "body.flightId" }.Select(p => Of(result, p)));
        var (request, body) = handler.Sent.Single();
        // The message's path is resolved against the client's base address, and the stored token
        // goes into a Bearer header.
        Assert.Equal("http://sysaro.test/api/client/flights/start", request.RequestUri!.ToString());
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.True(request.Headers.Contains("X-Client-Version"));
        Assert.Equal("""{"sim":"msfs"}""", body);
    }

    [Fact]
    public async Task Pairing_saves_the_token_and_unpairing_deletes_it()
    {
        var polls = 0;
        // Requests ending in /start begin pairing, and every other request is a poll: the first
        // poll is pending and the second is approved with a new token. The start reply sets
        // pollSeconds to 0.
        var handler = new TestHandler((request, _) => TestHandler.Json(request.RequestUri!.AbsolutePath.EndsWith("/start")
            ? """{"deviceCode":"dc","userCode":"ABCD-1234","verifyPath":"/pair","expiresInSeconds":600,"pollSeconds":0}"""
            : ++polls == 1 ? """{"status":"pending"}""" : """{"status":"approved","token":"new","pilot":{"name":"Ann","linked":true}}"""));
        var (host, transport, tokens) = Bridge(handler, token: null);

        // One pair message runs the whole flow. The page sees pending with the user code, then
        // paired with an empty code, then the pilot name taken from the approval.
        await host.DispatchAsync("""{"type":"pair"}""", default);
        Assert.Equal("new", tokens.Token);
        Assert.Equal(["pairing pending ABCD-1234", "pairing paired ", "pilot Ann"],
            transport.Sent.Select(m => $"{Of(m, "type")} {(Of(m, "type") == "pilot" ? Of(m, "state.name") : Of(m, "state.status") + " " + Of(m, "state.code"))}"));

        transport.Sent.Clear();
        await host.DispatchAsync("""{"type":"unpair"}""", default);
        // Once unpair has deleted the token, a server update reports unpaired.
        await host.DispatchAsync("""{"type":"update","kind":"server"}""", default);
        Assert.Null(tokens.Token);
        Assert.Equal(["pairing unpaired", "server unpaired"], transport.Sent.Select(m => $"{Of(m, "type")} {Of(m, "state.status")}"));
    }

    [Fact]
    public async Task Settings_set_from_the_page_are_saved_and_read_back()
    {
        var (host, transport, _) = Bridge(new TestHandler((_, _) => throw new InvalidOperationException()));

        await host.DispatchAsync("""{"type":"setSettings","hoppieFrom":"SYS2","showSimOverlay":false}""", default);
        // This second host starts from default AppSettings and its reply is not checked. Because
        // the file is read after it, a getSettings must leave the saved values in place.
        await Bridge(new TestHandler((_, _) => throw new InvalidOperationException())).Host.DispatchAsync("""{"type":"getSettings"}""", default);

        var saved = AppSettingsStore.Load();
        // Only the fields that were sent change; BaseUrl keeps its default.
        Assert.Equal(("SYS2", false, "https://flightdesk.example"), (saved.HoppieFrom, saved.ShowSimOverlay, saved.BaseUrl));
        // The setSettings reply carries the updated settings back to the page.
        Assert.Equal("SYS2", Of(transport.Sent.Single(), "settings.hoppieFrom"));
    }

    [Fact]
    public async Task Failing_calls_answer_an_error_and_unknown_types_are_ignored()
    {
        var handler = new TestHandler((_, _) => throw new InvalidOperationException("No server"));
        var (host, transport, _) = Bridge(handler, token: null);

        // A message of an unknown type gets no reply at all.
        await host.DispatchAsync("""{"type":"shout"}""", default);
        Assert.Empty(transport.Sent);

        // A recipient with spaces fails the callsign check locally, so the reply's ok is false and
        // no HTTP request is made.
        await host.DispatchAsync("""{"type":"hoppie","kind":"telex","logon":"x","to":"NOT A CALL","text":"hi"}""", default);
        await host.DispatchAsync("""{"type":"startFlight","sim":"msfs"}""", default);
        Assert.Equal("hoppie False That is not a callsign (letters and digits, 2 to 7).", $"{Of(transport.Sent[0], "type")} {Of(transport.Sent[0], "ok")} {Of(transport.Sent[0], "message")}");
        // With no token, startFlight answers with an error before any request is made, as the
        // empty handler.Sent confirms.
        Assert.Equal("error This API call requires a token.", $"{Of(transport.Sent[1], "type")} {Of(transport.Sent[1], "message")}");
        Assert.Empty(handler.Sent);

        await host.DispatchAsync("""{"type":"api","id":"9","path":"/api/client/hello"}""", default);
        // An api call whose HTTP side throws still gets an apiResult, with status 0 and the
        // exception message under body.error.
        Assert.Equal(["apiResult", "9", "0", "No server"], new[] { "type", "id", "status", "body.error" }.Select(p => Of(transport.Sent[2], p)));
    }

    [Fact]
    public async Task Window_messages_reach_the_windows_callbacks()
    {
        var calls = new List<string>();
        // Built directly so that the three window callbacks can record their calls.
        var host = new BridgeHost(new TestTransport(), new AppSettings(), new TestTokenStore(null), new HttpClient(),
            show => calls.Add($"overlay {show}"), () => calls.Add("fullscreen"), () => calls.Add("exit"));

        string[] messages = ["""{"type":"overlay","show":false}""", """{"type":"fullscreen"}""", """{"type":"exit"}"""];
        foreach (var message in messages)
        {
            await host.DispatchAsync(message, default);
        }

        Assert.Equal(["overlay False", "fullscreen", "exit"], calls);
        // The overlay message also saves ShowSimOverlay to the settings store.
        Assert.False(AppSettingsStore.Load().ShowSimOverlay);
    }

    [Fact]
    public async Task Recheck_and_update_tell_the_page_the_simulators_state()
    {
        var (host, transport, _) = Bridge(new TestHandler((_, _) => throw new InvalidOperationException()));
        // Before any feed is set, the simulator state is unknown. A recheck with a feed gives
        // connected with the aircraft title, and a recheck after the variable is cleared gives
        // disconnected.
        await host.DispatchAsync("""{"type":"update","kind":"sim"}""", default);
        SimTests.UseFeed(_dir, SimTests.ParkedLine);
        await host.DispatchAsync("""{"type":"recheckSim"}""", default);
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", null);
        await host.DispatchAsync("""{"type":"recheckSim"}""", default);

        Assert.Equal(["sim unknown ", "sim connected Airbus A320neo", "sim disconnected "],
            transport.Sent.Select(m => $"{Of(m, "type")} {Of(m, "state.status")} {Of(m, "state.aircraftTitle")}"));
    }

    [Fact]
    public async Task AppSettingsStore_saves_loads_and_lets_the_environment_win()
    {
        await AppSettingsStore.SaveAsync(new AppSettings { BaseUrl = " http://server.test/ ", OverlayX = 40 });
        var loaded = AppSettingsStore.Load();
        // The spaces and trailing slash saved in BaseUrl are gone when it is read back.
        Assert.Equal(("http://server.test", 40.0), (loaded.BaseUrl, loaded.OverlayX));

        // SYSARO_BASE_URL overrides the saved value and is normalized the same way.
        Environment.SetEnvironmentVariable("SYSARO_BASE_URL", "http://127.0.0.1:5080/");
        try
        {
            Assert.Equal("http://127.0.0.1:5080", AppSettingsStore.Load().BaseUrl);
        }
        finally
        {
            // Cleared in finally so that a failed assertion cannot leak the override into other
            // tests.
            Environment.SetEnvironmentVariable("SYSARO_BASE_URL", null);
        }

        // When the file holds unreadable JSON, Load returns the defaults instead of throwing.
        await File.WriteAllTextAsync(AppSettingsStore.SettingsPath, "{ broken");
        var defaults = AppSettingsStore.Load();
        Assert.Equal(("https://flightdesk.example", "SYSARO", true), (defaults.BaseUrl, defaults.HoppieFrom, defaults.ShowSimOverlay));
    }

    /// <summary>
    /// The scheme matches in any case and a trailing slash is allowed. pilots maps to crew,
    /// pilot/&lt;id&gt; to crew/&lt;id&gt; and debrief to crewflight. Book codes are upper-cased
    /// but must keep the dash. A dot in an id, an unknown host, another scheme or a bare word gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("sysaro://settings", "settings")]
    [InlineData("SYSARO://Pilots/", "crew")]
    [InlineData("sysaro://pilot/ab_12", "crew/ab_12")]
    [InlineData("sysaro://debrief/F12", "crewflight/F12")]
    [InlineData("sysaro://book/abcd-1234", "book/ABCD-1234")]
    [InlineData("sysaro://book/abcd1234", null)]
    [InlineData("sysaro://pilot/a.b", null)]
    [InlineData("sysaro://nowhere", null)]
    [InlineData("https://settings", null)]
    [InlineData("settings", null)]
    public void DeepLink_routes_a_link_to_its_page(string url, string? route) => Assert.Equal(route, DeepLink.RouteOf(url));

    [Fact]
    public async Task DeepLink_hands_a_link_to_the_running_instance()
    {
        // With no listener running, Send returns false.
        Assert.False(DeepLink.Send("sysaro://settings"));

        var received = new TaskCompletionSource<string>();
        // Once Listen runs in this process, Send returns true and the callback receives the link
        // unchanged; the 10-second wait stops a lost link from hanging the test.
        DeepLink.Listen(link => received.TrySetResult(link));
        Assert.True(DeepLink.Send("sysaro://pilot/ab"));
        Assert.Equal("sysaro://pilot/ab", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task HoppieClient_cleans_checks_and_refuses()
    {
        // Clean upper-cases the text and writes ü, ö and ß as UE, OE and SS and é as E. It drops
        // characters such as €, collapses tabs and runs of spaces to one space, and trims each
        // line while keeping the line breaks.
        Assert.Equal("GRUESSE AUS KOELN, CAFE! OK\nNEXT", HoppieClient.Clean("Grüße aus Köln, café!\t  ok €\n  next "));
        Assert.Equal(HoppieClient.MaxLength, HoppieClient.Clean(new string('a', 300)).Length);
        // A callsign is 2 to 7 upper-case letters or digits, so "D", an eight-character name and
        // lower case are refused.
        Assert.Equal([true, false, false, false], new[] { "DLH123", "D", "ABCDEFGH", "dlh1" }.Select(HoppieClient.IsCallsign));

        var hoppie = new HoppieClient();
        Assert.Equal("That is not a callsign (letters and digits, 2 to 7).", (await hoppie.TelexAsync("x", "SYS", "EDDF TWR", "hi")).Message);
        // Text that is left empty after cleaning is refused as an empty message.
        Assert.Equal((false, "The message is empty."), await hoppie.TelexAsync("x", "SYS", "eddf", "€€"));
        // The first twelve sends, whatever else they return, pass the rate check; a thirteenth
        // send within the same minute is refused.
        for (var i = 0; i < 12; i++)
        {
            Assert.NotEqual("That is too many messages in a minute. Please wait a little.", (await hoppie.TelexAsync("x", "SYS", "EDDF", "hi")).Message);
        }

        Assert.Equal((false, "That is too many messages in a minute. Please wait a little."), await hoppie.TelexAsync("x", "SYS", "EDDF", "hi"));
    }

    /// <summary>
    /// Requests are routed by path: start returns flight f1, positions and events are accepted, and
    /// any other path, /end included, returns a completed flight with a -180 fpm landing. Because
    /// of the &amp;&amp;, failedEnds counts down only on /end requests, so the first failedEnds of
    /// them throw.
    /// </summary>
    private static TestHandler FlightServer(int failedEnds = 0) => new((request, _) => TestHandler.Json(request.RequestUri!.AbsolutePath switch
    {
        "/api/client/flights/start" => """{"flightId":"f1","suggestedPositionSeconds":5}""",
        var p when p.EndsWith("/positions") => """{"accepted":1,"rejected":[],"flags":{}}""",
        var p when p.EndsWith("/events") => """{"accepted":1}""",
        var p when p.EndsWith("/end") && failedEnds-- > 0 => throw new HttpRequestException("No server"),
        _ => """{"flight":{"id":"f1","status":"completed","valid":true,"flags":{},"hardFlags":[],"summary":{"landingFpm":-180}}}""",
    }));

    /// <summary>
    /// Checks every 100 ms, up to 100 times (about 10 seconds), for a request whose path ends with
    /// pathEnd. Once one is found, it returns every recorded request as "path body" in order.
    /// handler.Sent is locked while it is read because the reporter sends from its own background
    /// work.
    /// </summary>
    private static async Task<string[]> WaitForAsync(TestHandler handler, string pathEnd)
    {
        for (var i = 0; i < 100; i++)
        {
            lock (handler.Sent)
            {
                if (handler.Sent.Any(s => s.Request.RequestUri!.AbsolutePath.EndsWith(pathEnd)))
                {
                    return handler.Sent.Select(s => $"{s.Request.RequestUri!.AbsolutePath} {s.Body}").ToArray();
                }
            }

            await Task.Delay(100);
        }

        throw new TimeoutException(pathEnd + " was not sent");
    }

    [Fact]
    public async Task AppFlightReporter_reports_the_simulators_flight_and_ends_it()
    {
        SimTests.UseFeed(_dir, SimTests.ParkedLine);
        var handler = FlightServer(failedEnds: 1);
        await using var reporter = new AppFlightReporter(new SysaroApiClient(handler.Client(), "tok"), "http://sysaro.test");
        var statuses = new List<AppFlightStatus>();
        // StatusChanged can fire from background work, so the list is locked both when it is
        // written and when it is checked.
        reporter.StatusChanged += (_, status) => { lock (statuses) statuses.Add(status); };

        Assert.Equal("f1", (await reporter.StartAsync(new StartFlightRequest("msfs"))).FlightId);
        await WaitForAsync(handler, "/events");
        // The first end fails, yet FlightId is kept, so the same flight can still be ended.
        await Assert.ThrowsAsync<HttpRequestException>(() => reporter.EndAsync("completed", reason: "done"));
        Assert.Equal("f1", reporter.FlightId);
        var ended = await reporter.EndAsync("completed", reason: "done");

        Assert.Equal(-180, ended!.Flight.Summary.LandingFpm);
        var sent = await WaitForAsync(handler, "/end");
        // The uploaded positions carry the feed's latitude and squawk 1200, and the events include
        // engine_start for the running engine.
        Assert.Contains(sent, s => s.StartsWith("/api/client/flights/f1/positions") && s.Contains("\"lat\":50.03") && s.Contains("\"squawk\":1200"));
        Assert.Contains(sent, s => s.StartsWith("/api/client/flights/f1/events") && s.Contains("engine_start"));
        // The end request is the last one sent.
        Assert.StartsWith("/api/client/flights/f1/end {\"status\":\"completed\"", sent[^1]);
        lock (statuses)
        {
            Assert.Equal("started", statuses[0].Message);
            Assert.Contains(statuses, s => s.SimulatorConnected == true && s.SimSample?.Title == "Airbus A320neo");
            Assert.Equal("ended", statuses[^1].Message);
        }
    }

    [Fact]
    public async Task AppFlightReporter_completes_a_crashed_flight_by_itself()
    {
        // Adds a crash flag to the parked feed record.
        SimTests.UseFeed(_dir, SimTests.ParkedLine.Replace("\"Pause\":0", "\"CRASH SEQUENCE\":1,\"Pause\":0"));
        var handler = FlightServer();
        await using var reporter = new AppFlightReporter(new SysaroApiClient(handler.Client(), "tok"), "http://sysaro.test");

        await reporter.StartAsync(new StartFlightRequest("msfs"));
        // No EndAsync is called. The reporter itself sends a crash event, ends the flight as
        // crashed and clears FlightId.
        var sent = await WaitForAsync(handler, "/end");

        Assert.Contains(sent, s => s.Contains("\"type\":\"crash\""));
        Assert.StartsWith("/api/client/flights/f1/end {\"status\":\"crashed\"", sent[^1]);
        Assert.Null(reporter.FlightId);
    }
}

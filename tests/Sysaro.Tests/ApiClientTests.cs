/*
 * Tests SysaroApiClient and RetryPolicy against a TestHandler that answers each request from a
 * lambda and records what was sent. The assertions check paths, methods, bodies and headers as
 * well as the parsed responses. HelloJson is a canned hello reply shared by two tests, and NoRetry
 * makes failing calls come back after a single attempt.
 */
using System.Net;
using Sysaro.Protocol;
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Xunit;

namespace Sysaro.Tests;

public class ApiClientTests
{
    private const string HelloJson = """
        {"ok":true,"apiVersion":1,"minClient":"0.1.0","serverTime":5,"pilot":{"name":"Ann","linked":true,"pilotId":"p1"},
         "limits":{"positionsPerCall":120,"eventsPerCall":40,"minSecondsBetweenCalls":2,"suggestedPositionSeconds":5}}
        """;

    /// <summary>
    /// With one attempt, a 409 or 502 comes back from the first send, so the error tests need only
    /// one response.
    /// </summary>
    private static readonly RetryPolicy NoRetry = new(1, TimeSpan.Zero, TimeSpan.Zero);

    [Fact]
    public async Task Pairing_polls_until_the_token_comes()
    {
        var polls = 0;
        // Requests are routed by path: the start path returns the codes, and every other path
        // counts as a poll. The first poll is pending and the second is approved.
        var handler = new TestHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/client/pair/start" => TestHandler.Json("""{"deviceCode":"dc","userCode":"ABCD-1234","verifyPath":"/pair","expiresInSeconds":600,"pollSeconds":2}"""),
            _ => TestHandler.Json(++polls == 1
                ? """{"status":"pending"}"""
                : """{"status":"approved","token":"tok","pilot":{"name":"Ann","linked":true}}"""),
        });
        var client = new SysaroApiClient(handler.Client());

        var start = await client.StartPairingAsync("desk");
        PairPollResponse poll;
        // Loops until a poll carries a token, which takes two polls here.
        do
        {
            poll = await client.PollPairingAsync(start.DeviceCode);
        }
        while (poll.Token is null);

        Assert.Equal("ABCD-1234", start.UserCode);
        Assert.Equal("tok", poll.Token);
        Assert.Equal("Ann", poll.Pilot!.Name);
        // Sent holds start, pending poll and approved poll in order, so index 2 is the second
        // poll. Bodies use camelCase names.
        Assert.Equal("""{"deviceName":"desk"}""", handler.Sent[0].Body);
        Assert.Equal("""{"deviceCode":"dc"}""", handler.Sent[2].Body);
        // The pairing start goes out with no Authorization header.
        Assert.Null(handler.Sent[0].Request.Headers.Authorization);
    }

    [Fact]
    public async Task Hello_sends_the_token_and_the_client_version()
    {
        var handler = new TestHandler((_, _) => TestHandler.Json(HelloJson));
        var hello = await new SysaroApiClient(handler.Client(), "tok").HelloAsync();

        var request = handler.Sent.Single().Request;
        // The token becomes a Bearer header, and the client version header matches
        // ProtocolDefaults.ClientVersion.
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal(ProtocolDefaults.ClientVersion, request.Headers.GetValues("X-Client-Version").Single());
        Assert.Equal("0.1.0", hello.MinClient);
        Assert.Equal(120, hello.Limits.PositionsPerCall);
        Assert.Equal("p1", hello.Pilot.PilotId);
    }

    [Fact]
    public async Task A_call_that_needs_a_token_refuses_without_one()
    {
        var handler = new TestHandler((_, _) => TestHandler.Json(HelloJson));
        // A whitespace-only token counts as none. The call is refused before anything is sent, so
        // Sent stays empty.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SysaroApiClient(handler.Client(), " ").HelloAsync());
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task A_server_error_carries_the_servers_message_or_a_fallback()
    {
        // A 409 with an error field passes the server's text through as the exception message.
        var json = new TestHandler((_, _) => TestHandler.Json("""{"error":"flight ended"}""", HttpStatusCode.Conflict));
        var error = await Assert.ThrowsAsync<SysaroApiException>(
            () => new SysaroApiClient(json.Client(), "tok", retryPolicy: NoRetry).GetFlightsAsync());
        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        Assert.Equal("flight ended", error.Message);

        // A body that is not JSON falls back to a message built from the status number and name.
        var html = new TestHandler((_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>down</html>") });
        error = await Assert.ThrowsAsync<SysaroApiException>(
            () => new SysaroApiClient(html.Client(), "tok", retryPolicy: NoRetry).GetFlightsAsync());
        Assert.Equal("Server returned 502 BadGateway.", error.Message);
    }

    [Fact]
    public async Task Flight_report_qnh_and_booking_calls_use_their_paths_and_bodies()
    {
        const string verdict = """{"id":"f 1","status":"ended","valid":true,"flags":{"pause":1},"hardFlags":[],"summary":{"blockMinutes":60,"airborneMinutes":50,"distanceNm":300,"fuelUsedKg":2000,"points":null,"landingFpm":-180}}""";
        const string booking = """{"id":7,"callsign":"SYS1","dep":"EDDF","arr":"EGLL","aircraft":"A20N","status":"open","createdAt":1,"expiresAt":2,"flightId":""}""";
        // One handler serves every endpoint, choosing a reply by path. The suffix cases are tried
        // before the exact paths. Booking creation and cancellation both fall through to the
        // default single-booking reply.
        var handler = new TestHandler((request, _) => TestHandler.Json(request.RequestUri!.AbsolutePath switch
        {
            "/api/client/flights/start" => """{"flightId":"f 1","bookingId":7,"suggestedPositionSeconds":5}""",
            var p when p.EndsWith("/positions") => """{"accepted":1,"rejected":[],"flags":{}}""",
            var p when p.EndsWith("/events") => """{"accepted":1}""",
            var p when p.EndsWith("/end") || p.EndsWith("/active") => $$"""{"flight":{{verdict}}}""",
            var p when p.EndsWith("/emergency") => """{"ok":true}""",
            var p when p.EndsWith("/report") => $$$"""{"flight":{{{verdict}}},"rating":{"violations":[],"checks":[],"notChecked":["rating"]},"events":[{"t":3,"type":"touchdown","data":{"fpm":-180}}]}""",
            "/api/client/flights" => $$"""{"flights":[{{verdict}}]}""",
            "/api/client/qnh/EDDF" => """{"icao":"EDDF","qnhMb":1015.2}""",
            "/api/client/bookings" when request.Method == HttpMethod.Get => $$"""{"bookings":[{{booking}}],"max":3,"hours":24}""",
            _ => $$"""{"booking":{{booking}}}""",
        }));
        var client = new SysaroApiClient(handler.Client(), "tok", retryPolicy: NoRetry);

        // The flight id "f 1" contains a space, which checks that the client escapes ids in paths;
        // it is sent as f%201.
        var started = await client.StartFlightAsync(new StartFlightRequest("msfs", Dep: "EDDF", Arr: "EGLL", BookingId: 7));
        await client.SendPositionsAsync(started.FlightId, [new PositionPoint(1, 50, 8, 0, 0, FuelKg: 5000)]);
        await client.SendEventsAsync(started.FlightId, [new FlightEvent(2, "takeoff")]);
        var ended = await client.EndFlightAsync(started.FlightId, "completed", 9, reason: "parked");
        Assert.True((await client.DeclareEmergencyAsync(started.FlightId, "engine fire")).Ok);
        Assert.Equal("f 1", (await client.GetActiveFlightAsync()).Flight.Id);
        Assert.Single((await client.GetFlightsAsync()).Flights);
        var report = await client.GetFlightReportAsync("f 1");
        // The lower-case "eddf" is sent as /api/client/qnh/EDDF.
        var qnh = await client.GetQnhAsync("eddf");
        var bookings = await client.GetBookingsAsync();
        var created = await client.CreateBookingAsync(new CreateBookingRequest("A20N", "EDDF", "EGLL"));
        var cancelled = await client.CancelBookingAsync(7);

        Assert.Equal(-180, ended.Flight.Summary.LandingFpm);
        Assert.Equal(1, ended.Flight.Flags["pause"]);
        Assert.Equal("touchdown", report.Events.Single().Type);
        Assert.Equal(1015.2, qnh.QnhMb);
        Assert.Equal(3, bookings.Max);
        Assert.Equal(7, created.Booking.Id);
        Assert.Equal("A20N", cancelled.Booking.Aircraft);
        // Each sent request is flattened to "METHOD path body". GET requests have an empty body,
        // which leaves a trailing space.
        var sent = handler.Sent.Select(s => $"{s.Request.Method} {s.Request.RequestUri!.AbsolutePath} {s.Body}").ToArray();
        // The expected bodies leave out unset optional fields, and the position fields use
        // snake_case names such as alt_ft and fuel_kg.
        Assert.Equal(
        [
            """POST /api/client/flights/start {"sim":"msfs","dep":"EDDF","arr":"EGLL","bookingId":7}""",
            """POST /api/client/flights/f%201/positions {"points":[{"t":1,"lat":50,"lon":8,"alt_ft":0,"gs_kt":0,"fuel_kg":5000}]}""",
            """POST /api/client/flights/f%201/events {"events":[{"t":2,"type":"takeoff"}]}""",
            """POST /api/client/flights/f%201/end {"status":"completed","t":9,"reason":"parked"}""",
            """POST /api/client/flights/f%201/emergency {"reason":"engine fire"}""",
            "GET /api/client/flights/active ",
            "GET /api/client/flights ",
            "GET /api/client/flights/f%201/report ",
            "GET /api/client/qnh/EDDF ",
            "GET /api/client/bookings ",
            """POST /api/client/bookings {"aircraft":"A20N","dep":"EDDF","arr":"EGLL"}""",
            """POST /api/client/bookings/cancel {"id":7}""",
        ], sent);
    }

    [Fact]
    public async Task Retries_429_and_5xx_after_Retry_After_or_the_back_off_and_gives_up_at_the_limit()
    {
        var delays = new List<TimeSpan>();
        // The recorded delays show each wait without really sleeping. The second call below shows
        // that 3 is the number of attempts.
        var policy = new RetryPolicy(3, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.5), (delay, _) =>
        {
            delays.Add(delay);
            return Task.CompletedTask;
        });
        // The queue gives 429 and then 200; every later response is 503.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.TooManyRequests, HttpStatusCode.OK]);
        var handler = new TestHandler((_, _) =>
        {
            var response = new HttpResponseMessage(statuses.Count > 0 ? statuses.Dequeue() : HttpStatusCode.ServiceUnavailable);
            // Only a 429 carries Retry-After, set to 7 seconds.
            response.Headers.RetryAfter = response.StatusCode == HttpStatusCode.TooManyRequests
                ? new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7))
                : null;
            return response;
        });
        var client = handler.Client();

        var ok = await policy.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "/x"), client, CancellationToken.None);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        // The 429 waited the 7 seconds from Retry-After instead of the back-off, and the 200 then
        // ended the loop after 2 sends.
        Assert.Equal([TimeSpan.FromSeconds(7)], delays);

        delays.Clear();
        var failed = await policy.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "/x"), client, CancellationToken.None);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, failed.StatusCode);
        // A 503 without Retry-After waits 1 s and then 1.5 s. After the third attempt the last
        // response is returned rather than thrown, which brings Sent from 2 to 5.
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.5)], delays);
        Assert.Equal(5, handler.Sent.Count);

        var post = await policy.SendAsync(() => new HttpRequestMessage(HttpMethod.Post, "/x"), client, CancellationToken.None);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, post.StatusCode);
        // The POST is sent once and not retried, so the count goes only from 5 to 6.
        Assert.Equal(6, handler.Sent.Count);
    }
}

// Stand-in for the airline's server and for the Hoppie ACARS network's connect address: the routes that
// SysaroApiClient and HoppieClient call, every body one of Sysaro.Protocol's own records, everything kept in memory.
// Every other GET outside /api/ answers page.html, a plain page that posts each message of the program's bridge.
// Start: dotnet run --project stubs/SysaroServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Replay;

var app = WebApplication.CreateBuilder(args).Build();
var state = new ServerState();
var limits = new Limits(120, 40, 2, 5);
long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
IResult Error(int status, string message) => Results.Json(new ErrorResponse(message), statusCode: status);

app.MapPost("/api/client/pair/start", (PairStartRequest request) =>
{
    lock (state)
    {
        var pairing = new Pairing(Guid.NewGuid().ToString("N"), request.DeviceName ?? "device");
        state.Pairings[pairing.DeviceCode] = pairing;
        var userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ", 4) + "-" + RandomNumberGenerator.GetString("0123456789", 4);
        return Results.Json(new PairStartResponse(pairing.DeviceCode, userCode, "/pair", 600, 2));
    }
});

app.MapPost("/api/client/pair/poll", (PairPollRequest request) =>
{
    lock (state)
    {
        if (!state.Pairings.TryGetValue(request.DeviceCode, out var pairing))
        {
            return Error(404, "Unknown device code.");
        }

        if (pairing.Polls++ == 0)
        {
            return Results.Json(new PairPollResponse("pending"));
        }

        var pilot = new Pilot(pairing.DeviceName, true, $"p{state.Tokens.Count + 1}");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        state.Tokens[token] = pilot;
        state.Pairings.Remove(request.DeviceCode);
        return Results.Json(new PairPollResponse("approved", token, pilot));
    }
});

var api = app.MapGroup("/api/client").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    lock (state)
    {
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !state.Tokens.TryGetValue(header[7..], out var pilot))
        {
            return Error(401, "A valid token is required.");
        }

        context.HttpContext.Items["pilot"] = pilot;
    }

    return await next(context);
});
Pilot PilotOf(HttpContext context) => (Pilot)context.Items["pilot"]!;

api.MapGet("/hello", (HttpContext context) =>
    Results.Json(new HelloResponse(true, 1, "0.1.0", Now(), PilotOf(context), limits)));

api.MapPost("/flights/start", (HttpContext context, StartFlightRequest request) =>
{
    lock (state)
    {
        var pilot = PilotOf(context);
        var flight = new StoredFlight($"F{state.Flights.Count + 1}", pilot.PilotId!, request);
        var booking = state.Bookings.FirstOrDefault(b => b.Owner == pilot.PilotId && b.Booking.Id == request.BookingId && b.Booking.Status == "open");
        if (booking is not null)
        {
            booking.Booking = booking.Booking with { Status = "flying", FlightId = flight.Id };
            flight.Booking = booking;
        }

        state.Flights.Add(flight);
        return Results.Json(new StartFlightResponse(flight.Id, booking?.Booking.Id, limits.SuggestedPositionSeconds, null, request.FlightNumber, request.Callsign));
    }
});

api.MapPost("/flights/{id}/positions", (HttpContext context, string id, PositionsRequest request) =>
{
    lock (state)
    {
        var (flight, error) = OpenFlight(context, id, request.Points.Count, limits.PositionsPerCall);
        if (flight is null)
        {
            return error!;
        }

        var rejected = new List<RejectedItem>();
        for (var i = 0; i < request.Points.Count; i++)
        {
            var point = request.Points[i];
            if (Math.Abs(point.Lat) > 90 || Math.Abs(point.Lon) > 180)
            {
                rejected.Add(new RejectedItem(i, "lat or lon out of range"));
                continue;
            }

            flight.Positions.Add(point);
        }

        return Results.Json(new PositionsResponse(request.Points.Count - rejected.Count, rejected, Flags(flight)));
    }
});

api.MapPost("/flights/{id}/events", (HttpContext context, string id, EventsRequest request) =>
{
    lock (state)
    {
        var (flight, error) = OpenFlight(context, id, request.Events.Count, limits.EventsPerCall);
        if (flight is null)
        {
            return error!;
        }

        flight.Events.AddRange(request.Events);
        return Results.Json(new EventsResponse(request.Events.Count, [], Flags(flight)));
    }
});

api.MapPost("/flights/{id}/end", (HttpContext context, string id, EndFlightRequest request) =>
{
    lock (state)
    {
        var (flight, error) = OpenFlight(context, id, 0, 0);
        if (flight is null)
        {
            return error!;
        }

        flight.Status = request.Status;
        flight.Ended = true;
        if (flight.Booking is { } booking)
        {
            booking.Booking = booking.Booking with { Status = "flown" };
        }

        return Results.Json(new EndFlightResponse(Verdict(flight)));
    }
});

api.MapPost("/flights/{id}/emergency", (HttpContext context, string id, EmergencyRequest request) =>
{
    lock (state)
    {
        var flight = FlightOf(context, id);
        if (flight is null)
        {
            return Error(404, "Unknown flight.");
        }

        flight.Emergencies.Add(request.Reason);
        return Results.Json(new EmergencyResponse(true));
    }
});

api.MapGet("/flights/active", (HttpContext context) =>
{
    lock (state)
    {
        var flight = state.Flights.LastOrDefault(f => f.Owner == PilotOf(context).PilotId && !f.Ended);
        return flight is null ? Error(404, "No active flight.") : Results.Json(new ActiveFlightResponse(Verdict(flight)));
    }
});

api.MapGet("/flights", (HttpContext context) =>
{
    lock (state)
    {
        var flights = state.Flights.Where(f => f.Owner == PilotOf(context).PilotId).Reverse().Select(Verdict).ToList();
        return Results.Json(new FlightsResponse(flights));
    }
});

api.MapGet("/flights/{id}/report", (HttpContext context, string id) =>
{
    lock (state)
    {
        var flight = FlightOf(context, id);
        if (flight is null)
        {
            return Error(404, "Unknown flight.");
        }

        var rating = new FlightReportRating(null, null, null, [], [], ["rating"]);
        return Results.Json(new FlightReportResponse(Verdict(flight), rating, flight.Events.ToList(), null));
    }
});

api.MapGet("/qnh/{icao}", (string icao) =>
{
    lock (state)
    {
        // The pressure reported at the airport: a departure's first, an arrival's last; the newest of those.
        var qnh = state.Flights
            .SelectMany(f => new[]
            {
                string.Equals(f.Request.Dep, icao, StringComparison.OrdinalIgnoreCase) ? f.Positions.Where(p => p.SeaLevelMb is not null).MinBy(p => p.T) : null,
                string.Equals(f.Request.Arr, icao, StringComparison.OrdinalIgnoreCase) ? f.Positions.Where(p => p.SeaLevelMb is not null).MaxBy(p => p.T) : null,
            })
            .OfType<PositionPoint>()
            .MaxBy(p => p.T)?.SeaLevelMb;
        return Results.Json(new QnhResponse(icao.ToUpperInvariant(), qnh));
    }
});

api.MapGet("/bookings", (HttpContext context) =>
{
    lock (state)
    {
        return Results.Json(new BookingsResponse(OpenBookings(PilotOf(context)).Select(b => b.Booking).ToList(), 3, 24));
    }
});

api.MapPost("/bookings", (HttpContext context, CreateBookingRequest request) =>
{
    lock (state)
    {
        var pilot = PilotOf(context);
        if (string.IsNullOrWhiteSpace(request.Aircraft) || string.IsNullOrWhiteSpace(request.Dep) || string.IsNullOrWhiteSpace(request.Arr))
        {
            return Error(400, "Aircraft, departure and arrival are required.");
        }

        if (OpenBookings(pilot).Count() >= 3)
        {
            return Error(409, "You already hold 3 open bookings.");
        }

        var id = state.Bookings.Count + 1;
        var now = Now();
        var booking = new Booking(id, request.Callsign ?? $"SYS{id}", request.Dep.ToUpperInvariant(), request.Arr.ToUpperInvariant(), request.Aircraft,
            request.Pax, request.CargoKg, null, null, request.Note, "open", now, now + 24 * 3_600_000L, "");
        state.Bookings.Add(new StoredBooking(pilot.PilotId!, booking));
        return Results.Json(new CreateBookingResponse(booking));
    }
});

api.MapPost("/bookings/cancel", (HttpContext context, CancelBookingRequest request) =>
{
    lock (state)
    {
        var stored = state.Bookings.FirstOrDefault(b => b.Owner == PilotOf(context).PilotId && b.Booking.Id == request.Id);
        if (stored is null)
        {
            return Error(404, "Unknown booking.");
        }

        stored.Booking = stored.Booking with { Status = "cancelled" };
        return Results.Json(new CancelBookingResponse(stored.Booking));
    }
});

app.MapPost("/acars/system/connect.html", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Any non-blank logon is accepted, and nothing is stored or relayed. The Hoppie network checks
    // the logon against the codes it has issued, delivers a telex to its addressee, and takes more
    // message types than ping and telex, poll and cpdlc among them.
    return string.IsNullOrWhiteSpace(form["logon"]) ? Results.Text("error {illegal logon code}")
        : form["type"] == "ping" || form["type"] == "telex" ? Results.Text("ok")
        : Results.Text("error {unknown type}");
}).DisableAntiforgery();

// Any other address outside /api/ is one of the airline's pages: the stand-in's page, with a button for each message
// of the bridge. An /api/ address the API lacks answers 404, or 405 where its route is another method's.
var page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "page.html"));
app.Use((context, next) => context.GetEndpoint() is null && HttpMethods.IsGet(context.Request.Method) && !context.Request.Path.StartsWithSegments("/api")
    ? Results.Content(page, "text/html").ExecuteAsync(context) : next(context));

app.Run();

StoredFlight? FlightOf(HttpContext context, string id)
    => state.Flights.FirstOrDefault(f => f.Id == id && f.Owner == PilotOf(context).PilotId);

(StoredFlight? Flight, IResult? Error) OpenFlight(HttpContext context, string id, int count, int limit)
{
    var flight = FlightOf(context, id);
    return flight is null ? (null, Error(404, "Unknown flight."))
        : flight.Ended ? (null, Error(409, "The flight has ended."))
        : count > limit && limit > 0 ? (null, Error(400, $"At most {limit} a call."))
        : (flight, null);
}

IEnumerable<StoredBooking> OpenBookings(Pilot pilot)
    => state.Bookings.Where(b => b.Owner == pilot.PilotId && b.Booking.Status == "open");

static Dictionary<string, int> Flags(StoredFlight flight) => flight.Events
    .Where(e => e.Type is "pause" or "slew" or "crash" or "refuel" or "sim_rate" or "overspeed" or "stall")
    .GroupBy(e => e.Type)
    .ToDictionary(g => g.Key, g => g.Count());

static FlightVerdict Verdict(StoredFlight flight)
{
    var positions = flight.Positions.OrderBy(p => p.T).ToList();
    var takeoff = flight.Events.FirstOrDefault(e => e.Type == "takeoff");
    var touchdown = flight.Events.LastOrDefault(e => e.Type == "touchdown");
    var flags = Flags(flight);
    var hardFlags = flags.Keys.Where(k => k is "slew" or "crash").ToList();
    var distance = positions.Zip(positions.Skip(1)).Sum(pair => ReplayFlightSimulator.GreatCircleNm(pair.First.Lat, pair.First.Lon, pair.Second.Lat, pair.Second.Lon));
    var summary = new FlightSummary(
        positions.Count > 0 ? (int)Math.Round((positions[^1].T - positions[0].T) / 60_000d) : null,
        takeoff is not null && touchdown is not null ? (int)Math.Round((touchdown.T - takeoff.T) / 60_000d) : null,
        positions.Count > 0 ? Math.Round(distance, 1) : null,
        positions.FirstOrDefault()?.FuelKg - positions.LastOrDefault()?.FuelKg,
        null,
        touchdown?.Data?.GetValueOrDefault("fpm") is JsonElement { ValueKind: JsonValueKind.Number } fpm ? fpm.GetDouble() : null);
    return new FlightVerdict(flight.Id, flight.Status, hardFlags.Count == 0, flags, hardFlags, summary);
}

sealed class ServerState
{
    public Dictionary<string, Pairing> Pairings { get; } = new();
    public Dictionary<string, Pilot> Tokens { get; } = new();
    public List<StoredFlight> Flights { get; } = [];
    public List<StoredBooking> Bookings { get; } = [];
}

sealed record Pairing(string DeviceCode, string DeviceName)
{
    public int Polls { get; set; }
}

sealed class StoredFlight(string id, string owner, StartFlightRequest request)
{
    public string Id { get; } = id;
    public string Owner { get; } = owner;
    public StartFlightRequest Request { get; } = request;
    public string Status { get; set; } = "active";
    public bool Ended { get; set; }
    public StoredBooking? Booking { get; set; }
    public List<PositionPoint> Positions { get; } = [];
    public List<FlightEvent> Events { get; } = [];
    public List<string> Emergencies { get; } = [];
}

sealed class StoredBooking(string owner, Booking booking)
{
    public string Owner { get; } = owner;
    public Booking Booking { get; set; } = booking;
}

// Pairs with the server, then sends a whole simulated flight from Frankfurt to London Heathrow and prints the verdict.
// Usage: dotnet run --project examples/ReplayFlight -- http://127.0.0.1:5080 [mistake …]
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Queue;
using Sysaro.Protocol.Replay;

var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };

var anonymous = new SysaroApiClient(http);
// Pairing runs on a client without a token; the printed code must be confirmed on the server's
// page before a poll returns a token.
var pairing = await anonymous.StartPairingAsync(Environment.MachineName);
Console.WriteLine($"Pairing code {pairing.UserCode}: confirm it at {baseUrl}{pairing.VerifyPath}");
PairPollResponse poll;
// Polls until a response carries a token, waiting between polls for the interval the pairing
// response names.
while ((poll = await anonymous.PollPairingAsync(pairing.DeviceCode)).Token is null)
{
    await Task.Delay(TimeSpan.FromSeconds(pairing.PollSeconds));
}

// Every later call goes through this client, which sends the token from the approved poll.
var client = new SysaroApiClient(http, poll.Token);
var hello = await client.HelloAsync();
Console.WriteLine($"Pilot {hello.Pilot.Name} ({hello.Pilot.PilotId}): {hello.Limits.PositionsPerCall} positions and "
    + $"{hello.Limits.EventsPerCall} events a call, {hello.Limits.MinSecondsBetweenCalls} s between calls");

// Arguments after the base URL are passed on as mistakes for the simulator to build into the
// flight, which starts at the current time in Unix milliseconds.
var flight = ReplayFlightSimulator.Simulate(
    new ReplayAirport(50.0333, 8.5706),
    new ReplayAirport(51.4700, -0.4543),
    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    mistakes: args.Skip(1).ToArray());
var started = await client.StartFlightAsync(new StartFlightRequest("msfs", "SYS1", "EDDF", "EGLL", new Aircraft("A20N")));
Console.WriteLine($"Flight {started.FlightId}: {flight.Points.Count} positions, {flight.Events.Count} events");

// The queues keep their items in JSON files in a fresh temporary folder, and that folder is
// deleted once the verdict is printed.
var folder = Directory.CreateTempSubdirectory("sysaro-replay").FullName;
var positions = await DiskBackedQueue<PositionPoint>.OpenAsync(Path.Combine(folder, "positions.json"));
var events = await DiskBackedQueue<FlightEvent>.OpenAsync(Path.Combine(folder, "events.json"));
var reporter = new QueuedFlightReporter(client, started.FlightId, positions, events);
foreach (var point in flight.Points)
{
    await reporter.QueuePositionAsync(point);
}

foreach (var flightEvent in flight.Events)
{
    await reporter.QueueEventAsync(flightEvent);
}

var minGap = TimeSpan.FromSeconds(hello.Limits.MinSecondsBetweenCalls);
// Sends positions one batch per pass, at most PositionsPerCall points a batch. After each batch it
// keeps calling for events due by that batch's newest time until the reporter answers null, so
// events go out after the positions before them.
while (positions.Count > 0)
{
    // The loop condition keeps the queue non-empty here, so [^1] always has a point to read.
    var newest = positions.Peek(hello.Limits.PositionsPerCall)[^1].T;
    await reporter.FlushPositionsOnceAsync(hello.Limits.PositionsPerCall, minGap);
    while (await reporter.FlushDueEventsOnceAsync(newest) is not null)
    {
    }
}

// Events left after the last position are sent here, due up to the flight's end time.
while (await reporter.FlushDueEventsOnceAsync(flight.EndT) is not null)
{
}

// The flight is closed as completed at the simulated end time rather than the wall clock.
var verdict = (await client.EndFlightAsync(started.FlightId, "completed", flight.EndT)).Flight;
var summary = verdict.Summary;
Console.WriteLine($"Verdict: {verdict.Status}, valid {verdict.Valid}, block {summary.BlockMinutes} min, airborne {summary.AirborneMinutes} min, "
    + $"{summary.DistanceNm} nm, fuel used {summary.FuelUsedKg} kg, landing {summary.LandingFpm} fpm");
Console.WriteLine("Flags: " + (verdict.Flags.Count == 0 ? "none" : string.Join(", ", verdict.Flags.Select(f => $"{f.Key} {f.Value}"))));
Directory.Delete(folder, recursive: true);

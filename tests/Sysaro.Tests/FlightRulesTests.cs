/*
 * Tests the protocol pieces that record and upload a flight: the disk-backed queue, the queued
 * reporter's batching and pacing, the position sampling plan, the event detector and the replay
 * simulator. ReporterAsync puts both queues as JSON files in a temporary folder for each test and
 * can pass in a fake clock and delay, so time moves only when the reporter asks to wait. The
 * detector and replay tests feed fixed inputs and compare the event types and data that come out.
 */
using System.Net;
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Queue;
using Sysaro.Protocol.Replay;
using Sysaro.Protocol.Sim;
using Xunit;

namespace Sysaro.Tests;

public class FlightRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sysaro-queue").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task DiskBackedQueue_survives_reopening()
    {
        // The q folder does not exist yet, so the queue has to create it.
        var path = Path.Combine(_dir, "q", "events.json");
        var queue = await DiskBackedQueue<FlightEvent>.OpenAsync(path);
        await queue.EnqueueRangeAsync([new FlightEvent(1, "a"), new FlightEvent(2, "b"), new FlightEvent(3, "c")]);
        await queue.DropFirstAsync(1);

        // Reopening the same file shows the two items left after the drop, so both enqueue and
        // drop were written to disk.
        var reopened = await DiskBackedQueue<FlightEvent>.OpenAsync(path);
        Assert.Equal(["b", "c"], reopened.Peek(5).Select(e => e.Type));
    }

    [Fact]
    public async Task QueuedFlightReporter_sends_batches_with_the_minimum_gap_and_due_events_only()
    {
        // The clock starts at the Unix epoch and moves only when the fake delay adds its requested
        // wait.
        var now = DateTimeOffset.UnixEpoch;
        var waits = new List<TimeSpan>();
        var handler = new TestHandler((request, _) => TestHandler.Json(request.RequestUri!.AbsolutePath.EndsWith("/positions")
            ? """{"accepted":1,"rejected":[],"flags":{}}"""
            : """{"accepted":1}"""));
        var (reporter, positions, events) = await ReporterAsync(handler, () => now, (wait, _) =>
        {
            waits.Add(wait);
            now += wait;
            return Task.CompletedTask;
        });
        for (var i = 0; i < 130; i++)
        {
            await reporter.QueuePositionAsync(new PositionPoint(i, 50, 8, 0, 0));
        }

        foreach (var t in new[] { 10L, 20, 30 })
        {
            await reporter.QueueEventAsync(new FlightEvent(t, "e" + t));
        }

        // The first flush sends at time 0. Half a second later the second flush must wait another
        // 1.5 s to keep the 2-second gap, so 1.5 s is the only wait recorded. The third flush
        // finds nothing and returns null.
        await reporter.FlushPositionsOnceAsync(TimeSpan.FromSeconds(2));
        now += TimeSpan.FromSeconds(0.5);
        await reporter.FlushPositionsOnceAsync(TimeSpan.FromSeconds(2));
        Assert.Null(await reporter.FlushPositionsOnceAsync(TimeSpan.FromSeconds(2)));
        Assert.Equal([TimeSpan.FromSeconds(1.5)], waits);
        // Counts the "t": keys in each request body: 120 positions go in the first batch and the
        // remaining 10 in the second.
        Assert.Equal([120, 10], handler.Sent.Select(s => s.Body!.Split("\"t\":").Length - 1));

        // At time 20, e10 and e20 are due and sent. At 25 nothing more is due, so only e30 stays
        // queued.
        Assert.NotNull(await reporter.FlushDueEventsOnceAsync(20));
        Assert.Null(await reporter.FlushDueEventsOnceAsync(25));
        Assert.Equal(["e30"], events.Peek(5).Select(e => e.Type));
        Assert.Equal(0, positions.Count);
    }

    [Fact]
    public async Task QueuedFlightReporter_leaves_a_failed_batch_queued()
    {
        // Every request is answered with 400 Bad Request.
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"error":"nope"}""", HttpStatusCode.BadRequest));
        var (reporter, positions, events) = await ReporterAsync(handler);
        await reporter.QueuePositionAsync(new PositionPoint(1, 50, 8, 0, 0));
        await reporter.QueueEventAsync(new FlightEvent(1, "takeoff"));

        await Assert.ThrowsAsync<SysaroApiException>(() => reporter.FlushPositionsOnceAsync(TimeSpan.Zero));
        await Assert.ThrowsAsync<SysaroApiException>(() => reporter.FlushEventsOnceAsync());
        // After the failed sends, each queue still holds its item, so nothing is dropped until the
        // server has accepted it.
        Assert.Equal(1, positions.Count);
        Assert.Equal(1, events.Count);
    }

    private async Task<(QueuedFlightReporter, DiskBackedQueue<PositionPoint>, DiskBackedQueue<FlightEvent>)> ReporterAsync(
        TestHandler handler, Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var positions = await DiskBackedQueue<PositionPoint>.OpenAsync(Path.Combine(_dir, "positions.json"));
        var events = await DiskBackedQueue<FlightEvent>.OpenAsync(Path.Combine(_dir, "events.json"));
        var client = new SysaroApiClient(handler.Client(), "tok", retryPolicy: new RetryPolicy(1, TimeSpan.Zero, TimeSpan.Zero));
        return (new QueuedFlightReporter(client, "f1", positions, events, now, delay), positions, events);
    }

    [Fact]
    public void PositionSamplingPlan_queues_the_first_frame_then_by_regime()
    {
        var plan = new PositionSamplingPlan();
        // The first frame is always queued. On the ground at 10, a frame 4999 ms later is too soon
        // and one at 5000 ms is due.
        Assert.True(plan.ShouldQueue(0, true, 0, 0));
        Assert.False(plan.ShouldQueue(4999, true, 10, 0));
        Assert.True(plan.ShouldQueue(5000, true, 10, 0));
        // With the third argument at 41, a frame only 1000 ms after the last queued one is
        // accepted, so that value shortens the interval.
        Assert.True(plan.ShouldQueue(6000, true, 41, 0));

        // With false and 200, a last argument of 2499 gives 1000 ms, while 2500 or null gives
        // 10000 ms; a null first argument also gives 10000 ms.
        Assert.Equal(1000, PositionSamplingPlan.IntervalMs(false, 200, 2499));
        Assert.Equal(10000, PositionSamplingPlan.IntervalMs(false, 200, 2500));
        Assert.Equal(10000, PositionSamplingPlan.IntervalMs(false, 200, null));
        Assert.Equal(10000, PositionSamplingPlan.IntervalMs(null, 200, 100));
    }

    [Fact]
    public void FlightEventDetector_reports_a_flight_from_snapshots()
    {
        var detector = new FlightEventDetector();
        var parked = new SimSnapshot(0, true, 0, FuelKg: 5000, EngineRunning: false, GearPct: 100);
        var types = new List<string>();
        var all = new List<FlightEvent>();
        void Observe(SimSnapshot snapshot)
        {
            var events = detector.Observe(snapshot);
            all.AddRange(events);
            types.AddRange(events.Select(e => e.Type));
        }

        // A paused frame gives pause, and the next unpaused frame gives unpause and parked.
        Observe(parked with { Paused = true });
        Observe(parked with { T = 1000 });
        // Fuel rising from 5000 to 6000 kg gives refuel.
        Observe(parked with { T = 2000, FuelKg = 6000 });
        Observe(parked with { T = 3000, FuelKg = 6000, EngineRunning = true });
        // Leaving the ground with the gear going from 100 to 0 gives gear and takeoff, and the
        // takeoff data records this frame's 5990 kg of fuel.
        Observe(new SimSnapshot(4000, false, 150, FuelKg: 5990, EngineRunning: true, GearPct: 0));
        // Both ground frames carry touchdown values, but only one touchdown is reported, at this
        // frame's time of 5000. Its fpm is -230, the next frame's TouchdownFpm negated, while g
        // and lat come from this frame.
        Observe(new SimSnapshot(5000, true, 140, EngineRunning: true, VerticalSpeedFpm: -150, TouchdownFpm: 210, TouchdownG: 1.3, Lat: 51.4, Lon: -0.4));
        Observe(new SimSnapshot(6000, true, 120, EngineRunning: true, VerticalSpeedFpm: -20, TouchdownFpm: 230));
        Observe(new SimSnapshot(7000, true, 80, EngineRunning: true));

        Assert.Equal(["pause", "unpause", "parked", "refuel", "engine_start", "gear", "takeoff", "touchdown"], types);
        Assert.Equal(5990.0, all.Single(e => e.Type == "takeoff").Data!["fuelKg"]);
        var touchdown = all.Single(e => e.Type == "touchdown");
        Assert.Equal(5000, touchdown.T);
        Assert.Equal(-230.0, touchdown.Data!["fpm"]);
        Assert.Equal(1.3, touchdown.Data["g"]);
        Assert.Equal(51.4, touchdown.Data["lat"]);
    }

    [Fact]
    public void FlightEventDetector_reports_state_changes_only_between_known_values()
    {
        var detector = new FlightEventDetector();
        var first = new SimSnapshot(0, false, 200, FlapsIdx: 0, Autopilot: false, Xpdr: 1, SimRate: 1);
        detector.Observe(first);
        // Flaps and autopilot turning null produce no event.
        Assert.Empty(detector.Observe(first with { T = 1000, FlapsIdx = null, Autopilot = null }));

        // Flaps and autopilot coming back from null give no event either. The transponder, sim
        // rate, slew and crash changes are reported, while the engine, never set before, gives
        // none.
        var events = detector.Observe(first with { T = 2000, FlapsIdx = 1, Autopilot = true, Xpdr = 4, SimRate = 4, Slew = true, Crashed = true, EngineRunning = false });
        Assert.Equal(["transponder", "sim_rate", "slew", "crash"], events.Select(e => e.Type));
        Assert.Equal(4, events.Single(e => e.Type == "transponder").Data!["mode"]);
    }

    [Fact]
    public void ReplayFlightSimulator_flies_from_one_airport_to_the_other()
    {
        var dep = new ReplayAirport(50.0333, 8.5706);
        var arr = new ReplayAirport(51.4700, -0.4543);
        var flight = ReplayFlightSimulator.Simulate(dep, arr, 1_000);

        // The first point is at the start time passed in and lies within 0.1 nm of the departure,
        // and the last lies within 0.1 nm of the arrival.
        Assert.Equal(1_000, flight.Points[0].T);
        Assert.True(ReplayFlightSimulator.GreatCircleNm(dep.Lat, dep.Lon, flight.Points[0].Lat, flight.Points[0].Lon) < 0.1);
        Assert.True(ReplayFlightSimulator.GreatCircleNm(arr.Lat, arr.Lon, flight.Points[^1].Lat, flight.Points[^1].Lon) < 0.1);
        Assert.True(flight.Points.Max(p => p.AltFt) >= 30000);
        Assert.True(flight.EndT > flight.Points[^1].T);
        Assert.Equal(flight.Points.OrderBy(p => p.T).Select(p => p.T), flight.Points.Select(p => p.T));
        var types = flight.Events.Select(e => e.Type).ToList();
        // engine_start comes before takeoff, and takeoff before touchdown; a normal landing is at
        // -180 fpm.
        Assert.True(types.IndexOf("engine_start") < types.IndexOf("takeoff") && types.IndexOf("takeoff") < types.IndexOf("touchdown"));
        Assert.Equal(-180.0, flight.Events.Single(e => e.Type == "touchdown").Data!["fpm"]);
        Assert.Equal(["engine_stop", "parked", "lights"], types.TakeLast(3));
    }

    [Fact]
    public void ReplayFlightSimulator_flies_mistakes_and_cheats()
    {
        var dep = new ReplayAirport(50.0333, 8.5706);
        var arr = new ReplayAirport(51.4700, -0.4543);
        var hard = ReplayFlightSimulator.Simulate(dep, arr, 0, mistakes: ["hard", "fast"]);
        // The hard mistake makes the landing -780 fpm, and fast sets Overspeed on some point.
        Assert.Equal(-780.0, hard.Events.Single(e => e.Type == "touchdown").Data!["fpm"]);
        Assert.Contains(hard.Points, p => p.Overspeed == true);

        var slew = ReplayFlightSimulator.Simulate(dep, arr, 0, cheat: "slew");
        Assert.Contains(slew.Events, e => e.Type == "slew");

        var fuel = ReplayFlightSimulator.Simulate(dep, arr, 0, cheat: "fuel");
        // The fuel cheat shows as a rise of more than 2000 kg between two points in a row.
        Assert.Contains(fuel.Points.Zip(fuel.Points.Skip(1)), pair => pair.Second.FuelKg - pair.First.FuelKg > 2000);
    }
}

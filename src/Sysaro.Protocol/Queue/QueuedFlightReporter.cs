/*
 * Buffers one flight's positions and events in two disk-backed queues and sends them through the
 * API client in batches under a single flight id. Each flush peeks a batch, sends it, and only
 * then drops that many items from the queue front, so a send that throws keeps the items for the
 * next flush. Position flushes also keep a minimum gap between calls, using a clock and delay that
 * can be passed in.
 */
using Sysaro.Protocol.Api;
using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Queue;

/// <summary>Coalesces positions (up to 120 per batch) and events (up to 40 per batch, only those whose t ≤ max).</summary>
public sealed class QueuedFlightReporter
{
    private readonly SysaroApiClient _client;
    private readonly string _flightId;
    private readonly DiskBackedQueue<PositionPoint> _positions;
    private readonly DiskBackedQueue<FlightEvent> _events;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Time of the last successful position send; it stays null until one succeeds, so the first
    /// flush never waits.
    /// </summary>
    private DateTimeOffset? _lastPositionCall;

    public QueuedFlightReporter(
        SysaroApiClient client,
        string flightId,
        DiskBackedQueue<PositionPoint> positions,
        DiskBackedQueue<FlightEvent> events,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _flightId = flightId;
        _positions = positions;
        _events = events;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    public Task QueuePositionAsync(PositionPoint point, CancellationToken cancellationToken = default)
        => _positions.EnqueueAsync(point, cancellationToken);

    public Task QueueEventAsync(FlightEvent flightEvent, CancellationToken cancellationToken = default)
        => _events.EnqueueAsync(flightEvent, cancellationToken);

    /// <summary>Sends queued positions, waiting out the minimum gap between calls; leaves them queued on any error.</summary>
    public async Task<PositionsResponse?> FlushPositionsOnceAsync(TimeSpan minGap, CancellationToken cancellationToken = default)
        => await FlushPositionsOnceAsync(120, minGap, cancellationToken).ConfigureAwait(false);

    public async Task<PositionsResponse?> FlushPositionsOnceAsync(int maxBatchSize, TimeSpan minGap, CancellationToken cancellationToken = default)
    {
        var batch = _positions.Peek(maxBatchSize);
        // An empty queue returns null without sending or touching the gap timer.
        if (batch.Count == 0)
        {
            return null;
        }

        if (_lastPositionCall is { } last)
        {
            // With minGap 2 s and the last send 0.5 s ago, this waits 1.5 s; once more than minGap
            // has passed the value is negative and there is no delay.
            var wait = minGap - (_now() - last);
            if (wait > TimeSpan.Zero)
            {
                await _delay(wait, cancellationToken).ConfigureAwait(false);
            }
        }

        var response = await _client.SendPositionsAsync(_flightId, batch, cancellationToken).ConfigureAwait(false);
        // Stamped only after the send returns, so a throwing send leaves the earlier time for the
        // next attempt to measure from.
        _lastPositionCall = _now();
        await _positions.DropFirstAsync(batch.Count, cancellationToken).ConfigureAwait(false);
        return response;
    }

    public async Task<EventsResponse?> FlushEventsOnceAsync(CancellationToken cancellationToken = default)
        => await FlushEventsOnceAsync(40, cancellationToken).ConfigureAwait(false);

    public async Task<EventsResponse?> FlushEventsOnceAsync(int maxBatchSize, CancellationToken cancellationToken = default)
    {
        var batch = _events.Peek(maxBatchSize);
        if (batch.Count == 0)
        {
            return null;
        }

        // Unlike positions, events have no minimum gap between calls.
        var response = await _client.SendEventsAsync(_flightId, batch, cancellationToken).ConfigureAwait(false);
        await _events.DropFirstAsync(batch.Count, cancellationToken).ConfigureAwait(false);
        return response;
    }

    /// <summary>Sends only events with t ≤ <paramref name="maxEventTime"/> (simulation-aligned delivery).</summary>
    public async Task<EventsResponse?> FlushDueEventsOnceAsync(long maxEventTime, CancellationToken cancellationToken = default)
    {
        var peek = _events.Peek(40);
        // TakeWhile stops at the first event whose T is past the limit, so later events in the
        // peek are held back even if they are due; with T values 5, 9, 6 and a limit of 7, only
        // the first is sent.
        var due = peek.TakeWhile(flightEvent => flightEvent.T <= maxEventTime).ToArray();
        if (due.Length == 0)
        {
            return null;
        }

        var response = await _client.SendEventsAsync(_flightId, due, cancellationToken).ConfigureAwait(false);
        // Drops only the sent prefix, so events that are not yet due stay at the front.
        await _events.DropFirstAsync(due.Length, cancellationToken).ConfigureAwait(false);
        return response;
    }
}

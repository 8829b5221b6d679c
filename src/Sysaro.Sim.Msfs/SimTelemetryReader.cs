/*
 * Streams samples from the sim source and drops any that lack latitude, longitude, altitude or
 * ground speed. Each remaining sample becomes a frame holding its protocol position and the events
 * the detector reports for it. One detector instance serves the whole stream, so it sees samples
 * in arrival order.
 */
using System.Runtime.CompilerServices;
using Sysaro.Protocol.Models;
using Sysaro.Protocol.Sim;

namespace Sysaro.Sim.Msfs;

/// <summary>Flight-data frame combining the current PositionPoint with newly detected events.</summary>
public sealed record SimTelemetryFrame(
    PositionPoint Position,
    IReadOnlyList<FlightEvent> Events,
    SimSample Sample);

/// <summary>Converts adapter samples into protocol positions while retaining protocol-backed event detection.</summary>
public sealed class SimTelemetryReader
{
    private readonly ISimSource _source;
    private readonly FlightEventDetector _eventDetector;

    public SimTelemetryReader(ISimSource source, FlightEventDetector? eventDetector = null)
    {
        _source = source;
        // Without a supplied detector, a new one is created and only this reader holds it.
        _eventDetector = eventDetector ?? new FlightEventDetector();
    }

    public async IAsyncEnumerable<SimTelemetryFrame> ReadFramesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // [EnumeratorCancellation] passes a token given through WithCancellation on to the source
        // as well.
        await foreach (var sample in _source.ReadSamplesAsync(cancellationToken).ConfigureAwait(false))
        {
            // Incomplete samples skip the detector, so they play no part in event detection.
            if (sample.Latitude is null ||
                sample.Longitude is null ||
                sample.AltitudeFt is null ||
                sample.GroundSpeedKt is null)
            {
                continue;
            }

            var position = sample.ToPositionPoint();
            var events = _eventDetector.Observe(sample.ToProtocolSnapshot());
            yield return new SimTelemetryFrame(position, events, sample);
        }
    }
}

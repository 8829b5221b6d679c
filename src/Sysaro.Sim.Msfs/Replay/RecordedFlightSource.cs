/*
 * Replays a fixed list of simulator samples, taken from memory or loaded from a JSON recording,
 * yielding them in order with a fixed pause after each one.
 */
using System.Text.Json;

namespace Sysaro.Sim.Msfs.Replay;

public sealed class RecordedFlightSource : ISimSource
{
    private readonly IReadOnlyList<SimSample> _samples;
    private readonly TimeSpan _interval;

    public RecordedFlightSource(
        IReadOnlyList<SimSample> samples,
        TimeSpan? interval = null)
    {
        _samples = samples;
        _interval = interval ?? TimeSpan.FromSeconds(1);
    }

    public static async Task<RecordedFlightSource> FromJsonFileAsync(
        string path,
        TimeSpan? interval = null,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        var recording = await JsonSerializer.DeserializeAsync<RecordedFlight>(
            stream,
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            cancellationToken);

        // A null recording or missing sample list becomes an empty list, so enumeration completes
        // at once without yielding anything.
        return new RecordedFlightSource(recording?.Samples ?? [], interval);
    }

    public string Name => "recorded-flight";

    public async IAsyncEnumerable<SimSample> ReadSamplesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var sample in _samples)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return sample;
            // The pause also follows the last sample, so three samples at the default one-second
            // interval take about three seconds to enumerate; cancelling during the pause throws.
            await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

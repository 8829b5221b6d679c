/*
 * Contract for sources that stream simulator samples asynchronously and are disposed
 * asynchronously.
 */
namespace Sysaro.Sim.Msfs;

public interface ISimSource : IAsyncDisposable
{
    string Name { get; }

    IAsyncEnumerable<SimSample> ReadSamplesAsync(CancellationToken cancellationToken = default);
}

namespace Sysaro.Sim.Msfs.Replay;

/// <summary>
/// One recorded flight: the stream of <see cref="SimSample"/>s the replay environment feeds the
/// adapter from.
/// </summary>
public sealed record RecordedFlight(IReadOnlyList<SimSample> Samples);

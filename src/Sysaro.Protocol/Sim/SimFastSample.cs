namespace Sysaro.Protocol.Sim;

/// <summary>One high-rate row: a vertical speed or a G reading, at converter-clock ms <c>T</c>.</summary>
public sealed record SimFastSample(long T, double? VerticalSpeedFpm, double? G);

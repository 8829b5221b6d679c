namespace Sysaro.Sim.Msfs.SimConnect;

/// <summary>
/// One named SimConnect data request. Name, units, and kind are the only facts that need to stay
/// together at runtime; everything else can be derived from typed adapter code.
/// </summary>
public sealed record MsfsSimConnectVariable(
    string Name,
    string? Units,
    SimConnectValueKind Kind,
    bool FastWhenChanged = false);

namespace Sysaro.Sim.Msfs.SimConnect;

/// <summary>
/// Typed form of a SimConnect exception notification, normalized at the anti-corruption layer
/// (SDK enum resolved to a name, variable name looked up from the send id) so nothing downstream
/// parses strings or dictionaries.
/// </summary>
public sealed record SimConnectExceptionInfo(string Exception, uint SendId, uint Index, string? VariableName, string? Units);

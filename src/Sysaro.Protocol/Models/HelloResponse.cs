using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>The known pilot and whether it is linked.</summary>
public sealed record Pilot(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("linked")] bool Linked,
    [property: JsonPropertyName("pilotId")] string? PilotId = null)
{
}
/// <summary>
/// Call limits for this pilot: positions and events per call, the minimum
/// seconds between calls and the suggested position interval.
/// </summary>
public sealed record Limits(
    [property: JsonPropertyName("positionsPerCall")] int PositionsPerCall,
    [property: JsonPropertyName("eventsPerCall")] int EventsPerCall,
    [property: JsonPropertyName("minSecondsBetweenCalls")] int MinSecondsBetweenCalls,
    [property: JsonPropertyName("suggestedPositionSeconds")] int SuggestedPositionSeconds)
{
}
/// <summary>
/// Identity/capability response: the API version, the earliest supported client
/// (<c>MinClient</c>), the server time, the pilot and the call limits
/// (see <see cref="Limits"/>).
/// </summary>
public sealed record HelloResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("apiVersion")] int ApiVersion,
    [property: JsonPropertyName("minClient")] string MinClient,
    [property: JsonPropertyName("serverTime")] long ServerTime,
    [property: JsonPropertyName("pilot")] Pilot Pilot,
    [property: JsonPropertyName("limits")] Limits Limits)
{
}
/// <summary>
/// Aircraft type, optional registration and optional certified speeds in knots
/// (Vs0, Vs1, Vc).
/// </summary>
public sealed record Aircraft(
    [property: JsonPropertyName("icao")] string Icao,
    [property: JsonPropertyName("reg")] string? Reg = null,
    [property: JsonPropertyName("vs0Kt")] double? Vs0Kt = null,
    [property: JsonPropertyName("vs1Kt")] double? Vs1Kt = null,
    [property: JsonPropertyName("vcKt")] double? VcKt = null)
{
}
/// <summary>
/// Load figures: passenger count, plus cargo, fuel and zero-fuel weight in kilograms. Every field
/// is optional. A field missing from the JSON keeps its null default, so null means "not given",
/// not zero.
/// </summary>
public sealed record Payload(
    [property: JsonPropertyName("pax")] int? Pax = null,
    [property: JsonPropertyName("cargoKg")] double? CargoKg = null,
    [property: JsonPropertyName("fuelKg")] double? FuelKg = null,
    [property: JsonPropertyName("zfwKg")] double? ZfwKg = null)
{
}

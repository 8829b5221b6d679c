/*
 * Declares the state records and the host operations that bridge messages map onto. The records
 * are immutable, compare by value, and default every optional member to null. Every interface
 * method is asynchronous and takes a cancellation token.
 */
using System.Text.Json;

namespace Sysaro.App.Bridge;

/// <summary>
/// ExpiresAt is a nullable long with no unit fixed here; passing only a status leaves Code and
/// ExpiresAt null.
/// </summary>
public sealed record PairingState(string Status, string? Code = null, long? ExpiresAt = null);
public sealed record ServerState(string Status);
public sealed record SimState(string Status, string? AircraftTitle = null);
/// <summary>
/// Every member is optional, so new PilotState() is valid with all three null.
/// </summary>
public sealed record PilotState(string? Name = null, string? Role = null, int? Level = null);

public interface IBridgeHost
{
    /// <summary>
    /// JsonElement is a struct, so the nullable wrapper lets a call without a payload be told apart
    /// from any JSON value.
    /// </summary>
    Task HandleApiAsync(string id, string method, string path, JsonElement? body, CancellationToken cancellationToken);
    Task SendApiResultAsync(string id, int status, object body, CancellationToken cancellationToken);
    /// <summary>
    /// These take the raw JsonElement rather than a typed record, leaving parsing to the
    /// implementation.
    /// </summary>
    Task StartFlightAsync(JsonElement message, CancellationToken cancellationToken);
    Task EndFlightAsync(string status, string? reason, CancellationToken cancellationToken);
    Task DeclareEmergencyAsync(CancellationToken cancellationToken);
    Task RecheckSimAsync(CancellationToken cancellationToken);
    Task UpdateAsync(string kind, CancellationToken cancellationToken);
    Task HoppieAsync(string kind, JsonElement message, CancellationToken cancellationToken);
    Task OpenExternalAsync(string url, CancellationToken cancellationToken);
    Task SetOverlayAsync(bool show, CancellationToken cancellationToken);
    Task ToggleFullscreenAsync(CancellationToken cancellationToken);
    Task SendSettingsAsync(CancellationToken cancellationToken);
    Task SetSettingsAsync(JsonElement message, CancellationToken cancellationToken);
    Task StartPairingAsync(CancellationToken cancellationToken);
    Task UnpairAsync(CancellationToken cancellationToken);
    Task ExitAppAsync(CancellationToken cancellationToken);
}

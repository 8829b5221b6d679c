using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>Cancels an existing booking, identified by its id.</summary>
public sealed record CancelBookingRequest(
    [property: JsonPropertyName("id")] int Id)
{
}

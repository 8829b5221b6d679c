using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>Error response carrying the error message.</summary>
public sealed record ErrorResponse(
    [property: JsonPropertyName("error")] string Error)
{
}

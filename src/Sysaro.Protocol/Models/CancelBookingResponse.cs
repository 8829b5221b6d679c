using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>The booking as returned after cancellation.</summary>
public sealed record CancelBookingResponse(
    [property: JsonPropertyName("booking")] Booking Booking)
{
}

namespace Sysaro.Protocol.Models;

/// <summary>
/// Every figure is nullable, and Rating defaults to null.
/// </summary>
public sealed record FlightSummary(int? BlockMinutes, int? AirborneMinutes, double? DistanceNm, double? FuelUsedKg, int? Points, double? LandingFpm, FlightRating? Rating = null);

/// <summary>
/// Valid is nullable, so a verdict may carry no validity decision.
/// </summary>
public sealed record FlightVerdict(string Id, string Status, bool? Valid, IReadOnlyDictionary<string, int> Flags, IReadOnlyList<string> HardFlags, FlightSummary Summary, object? Online = null);

/// <summary>Response to the <c>EndFlight</c> request.</summary>
/// <param name="Flight">The per-flight verdict, with its flags and summary.</param>
public sealed record EndFlightResponse(FlightVerdict Flight);

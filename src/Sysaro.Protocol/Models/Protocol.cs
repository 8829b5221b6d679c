/*
 * Immutable records describe batched position and flight-event uploads, ending a flight and
 * raising an emergency, plus replies that count accepted items and list rejected ones with
 * reasons.
 */
using System.Collections.Generic;

namespace Sysaro.Protocol.Models;

public sealed record PositionsRequest(IReadOnlyList<PositionPoint> Points);
public sealed record RejectedItem(int I, string Reason);
public sealed record PositionsResponse(int Accepted, IReadOnlyList<RejectedItem> Rejected, IReadOnlyDictionary<string, int> Flags);
public sealed record FlightEvent(long T, string Type, IReadOnlyDictionary<string, object>? Data = null);
public sealed record EventsRequest(IReadOnlyList<FlightEvent> Events);
/// <summary>
/// Every field here defaults to null, unlike the required fields of the positions reply, so a reply
/// may leave any of them out.
/// </summary>
public sealed record EventsResponse(int? Accepted = null, IReadOnlyList<RejectedItem>? Rejected = null, IReadOnlyDictionary<string, int>? Flags = null);
public sealed record EndFlightRequest(string Status, long T, string? Reason = null);
public sealed record EmergencyRequest(string Reason);
public sealed record EmergencyResponse(bool Ok);

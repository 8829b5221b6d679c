/*
 * Immutable request and response records for flights, reports, QNH and device pairing.
 * PairPollRequest carries a DeviceCode, the same field that PairStartResponse returns.
 */
using System.Collections.Generic;


namespace Sysaro.Protocol.Models;


public sealed record ActiveFlightResponse(FlightVerdict Flight);
public sealed record FlightsResponse(IReadOnlyList<FlightVerdict> Flights);
public sealed record FlightReportResponse(FlightVerdict Flight, FlightReportRating Rating, IReadOnlyList<FlightEvent> Events, int? Points);
public sealed record QnhResponse(string Icao, double? QnhMb);


public sealed record PairStartRequest(string? DeviceName = null);
public sealed record PairStartResponse(string DeviceCode, string UserCode, string VerifyPath, int ExpiresInSeconds, int PollSeconds);

public sealed record PairPollRequest(string DeviceCode);
/// <summary>
/// Token and Pilot default to null, so a poll response can carry Status alone.
/// </summary>
public sealed record PairPollResponse(string Status, string? Token = null, Pilot? Pilot = null);

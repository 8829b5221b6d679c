using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>
/// Only Sim is required; every other field defaults to null, so a request carrying just Sim is
/// valid.
/// </summary>
public sealed record StartFlightRequest(
    string Sim,
    string? Callsign = null,
    string? Dep = null,
    string? Arr = null,
    Aircraft? Aircraft = null,
    Payload? Payload = null,
    long? StartedAt = null,
    int? BookingId = null,
    // Airline + numeric digits part.
    string? FlightNumber = null,
    string? CopilotPilotId = null,
    bool? Shared = null,
    FlightSchedule? Schedule = null);

public sealed record FlightSchedule(long Sobt, int BlockMin);

public sealed record StartPlan(
    bool  Matched,
    string? Reason        = null,
    double? RampKg        = null,
    // Schedule-derived seeds: BlockS is the planned block time in seconds,
    // CruiseFt the planned cruise level in feet.
    int?   BlockS         = null,
    int?   CruiseFt       = null);

/// <summary>
/// BookingId has no default, so callers must pass it explicitly, even when null.
/// </summary>
public sealed record StartFlightResponse(
    string FlightId,
    int? BookingId,
    int SuggestedPositionSeconds,
    StartPlan? Plan = null,
    string? FlightNumber = null,
    string? Callsign = null);

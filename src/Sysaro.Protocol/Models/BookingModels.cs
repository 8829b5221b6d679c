/*
 * Records for booking traffic: a booking as returned, the fields sent to create one, and response
 * wrappers holding one booking or a list with Max and Hours values.
 */
namespace Sysaro.Protocol.Models;

/// <summary>A public booking request.</summary>
public sealed record Booking(
    int Id,
    string Callsign,
    string Dep,
    string Arr,
    string? Aircraft,
    int? Pax,
    double? CargoKg,
    double? Km,
    double? Nm,
    string? Note,
    string Status,
    long CreatedAt,
    long ExpiresAt,
    string FlightId,
    string? Reg = null,
    string? FlightNumber = null);

/// <summary>
/// Only Aircraft, Dep and Arr are required; the rest default to null when left out.
/// </summary>
public sealed record CreateBookingRequest(
    string Aircraft,
    string Dep,
    string Arr,
    int? Pax = null,
    double? CargoKg = null,
    string? Callsign = null,
    string? Note = null);

public sealed record CreateBookingResponse(Booking Booking);

public sealed record BookingsResponse(IReadOnlyList<Booking> Bookings, int Max, int Hours);

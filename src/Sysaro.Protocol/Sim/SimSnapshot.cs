using System.Collections.Generic;

namespace Sysaro.Protocol.Sim;

/// <summary>
/// Pure, host-free stand-in for one sim/aircraft telemetry frame. Every
/// field EXCEPT T, OnGround and GroundSpeedKt is nullable to mirror the
/// real Lua host, where any single read can fail and ships null. This is
/// the unit-testable seam between the pure policy (<see
/// cref="PositionSamplingPlan"/> / <see cref="FlightEventDetector"/>)
/// and any host (FSUIPC Lua, MSFS WASM):
/// a host reads its variables, fills this record, and hands it to the
/// matching policy — the policies never touch a sim API.
/// </summary>
public sealed record SimSnapshot(
    long T,
    bool OnGround,
    double GroundSpeedKt,
    double? FuelKg = null,
    double? Lat = null,
    double? Lon = null,
    double? VerticalSpeedFpm = null,
    double? TouchdownFpm = null,
    double? TouchdownG = null,
    bool? EngineRunning = null,
    bool? PushbackActive = null,
    bool? Paused = null,
    bool? Slew = null,
    bool? Crashed = null,
    IReadOnlyList<SimFastSample>? FastSamples = null,
    // Numeric/other gauges appended (additive, all-nullable so existing
    // callers are unaffected). Surfaced for SimBridge parity with the FSUIPC
    // Lua host — do NOT gate EngineRunning/PushbackActive on these
    // (env/capabilities drift must not flip long-proven behavior).
    double? GearPct = null,        // gear extension 0–100 %
    double? FlapsPct = null,       // derived flaps handle position 0–100 %
    int?    FlapsIdx = null,       // discrete flap-lever notch index
    double? SpoilersPct = null,    // derived spoiler/speedbrake deployment 0–100 %
    bool? LightLanding = null,     // landing lights on
    bool? LightStrobe = null,      // strobe lights on
    bool? LightBeacon = null,      // beacon lights on
    bool? LightNav = null,         // nav lights on
    bool? LightTaxi = null,        // taxi lights on
    bool? LightLogo = null,        // logo lights on
    bool? Autopilot = null,        // autopilot engaged
    int?  EnginesRunning = null,   // count of running engines
    bool? ParkingBrake = null,     // parking brake set
    int?  Xpdr = null,             // transponder code (4-digit octal), e.g. 1200
    bool? Stall = null,
    bool? Overspeed = null,
    bool? Reversers = null,
    double? SimRate = null         // sim/time game→wall factor
);

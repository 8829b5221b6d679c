using Sysaro.Protocol.Sim;

namespace Sysaro.Sim.Msfs;

/// <summary>
/// One aircraft state reading. Instantaneous values plus a few locally-tracked
/// event flags (touchdown; pushback state) filled in by <see cref="SimConnect.MsfsSimConnectSource"/>.
/// </summary>
/// <param name="T">Converter-clock ms (NOT a sim clock) — see MsfsSimConnectSource.</param>
/// <param name="Title">Aircraft family / variant title.</param>
/// <param name="AtcType">ATC TYPE string ("AIRLINER" etc.). Filter only, not on the wire.</param>
/// <param name="AtcModel">ATC MODEL string ("A20N" etc.). Filter only.</param>
/// <param name="AtcId">ATC ID — tail registration.</param>
/// <param name="SimulationRate">Sim speed multiplier.</param>
/// <param name="Paused">Sim state flag, not part of Session payload.</param>
/// <param name="Slew">True while the aircraft is being slewed around.</param>
/// <param name="Crashed">CRASHED flag.</param>
/// <param name="TouchdownNormalVelocityFpm">Descent rate at touchdown in ft/min, per landing.</param>
/// <param name="TouchdownG">G-force at touchdown.</param>
/// <param name="EngineRunning">ENG COMBUSTION on any engine.</param>
/// <param name="PushbackState">
/// Raw PUSHBACK STATE value; 0–2 mean a pushback direction is active.
/// </param>
/// <param name="FastSamples">
/// High-rate raw rows collected since the last forwarded sample.
/// </param>
public sealed record SimSample(
    long T,
    double? Latitude,
    double? Longitude,
    double? AltitudeFt,
    double? AltitudeAboveGroundFt,
    double? GroundSpeedKt,
    double? HeadingTrue,
    double? VerticalSpeedFpm,
    bool? OnGround,
    double? FuelTotalQuantityWeightKg,
    double? TotalWeightKg,
    double? EmptyWeightKg,
    string? Title,
    string? AtcType,
    string? AtcModel,
    string? AtcId,
    double? SimulationRate,
    bool Paused,
    bool? Slew,
    bool? Crashed,
    double? TouchdownNormalVelocityFpm,
    double? TouchdownG,
    bool? EngineRunning = null,
    int? PushbackState = null,
    IReadOnlyList<SimFastSample>? FastSamples = null,
    double? IndicatedAirspeedKt = null,
    double? PressureAltitudeFt = null,
    double? AltitudeAboveGroundMinusCgFt = null,
    double? PitchDeg = null,
    double? BankDeg = null,
    double? GearPct = null,
    double? FlapsLeftPct = null,
    double? FlapsRightPct = null,
    int? FlapsIdx = null,
    double? SpoilersPct = null,
    bool? LightLanding = null,
    bool? LightStrobe = null,
    bool? LightBeacon = null,
    bool? LightNav = null,
    bool? LightTaxi = null,
    bool? LightLogo = null,
    bool? Autopilot = null,
    int? EnginesRunning = null,
    bool? ParkingBrake = null,
    bool? OnRunway = null,
    int? Xpdr = null,
    bool? Stall = null,
    int? StallRaw = null,
    bool? Overspeed = null,
    bool? Reversers = null,
    double? WindKt = null,
    double? WindDirDeg = null,
    double? QnhMb = null,
    double? SeaLevelMb = null,
    double? VisibilityM = null,
    int? Precip = null,
    int? SurfaceCondition = null,
    double? FuelFlowKgH = null,
    double? DesignSpeedVs0Kt = null,
    double? DesignSpeedVs1Kt = null,
    double? DesignSpeedClimbKt = null,
    bool? NavHasGlideSlope = null,
    bool? NavHasLocalizer = null,
    double? NavGsi = null,
    double? NavCdi = null,
    int? FlapsMax = null,
    int? Squawk = null,
    double? ThrottlePct = null)
{
    /// <summary>
    /// Derived from <see cref="PushbackState"/> ∈ {0,1,2}: true while a pushback
    /// direction is selected, false for any other known state, null when unknown.
    /// </summary>
    public bool? PushbackActive =>
        PushbackState is { } state ? state is >= 0 and <= 2 : null;

    /// <summary>
    /// ICAO type designator parsed from <see cref="AtcModel"/>.
    /// </summary>
    public string? ParsedAtcModel => AtcModelParser.ParseIcao(AtcModel);

    /// <summary>Average of the two flap surfaces, or whichever side is known.</summary>
    public double? FlapsPct => FlapsLeftPct is { } l && FlapsRightPct is { } r ? (l + r) / 2 : FlapsLeftPct ?? FlapsRightPct;

    /// <summary>
    /// Tuned to a station with both a glide path and a localizer. Approximation:
    /// NAV HAS GLIDE SLOPE is per receiver, so this doesn't pin it to the
    /// active frequency.
    /// </summary>
    public bool? IlsActive => NavHasGlideSlope is { } gs && NavHasLocalizer is { } loc ? gs && loc : null;
}

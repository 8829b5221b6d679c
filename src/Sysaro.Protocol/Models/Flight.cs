using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>
/// Live flight position + state.
/// </summary>
public sealed record PositionPoint(
    [property: JsonPropertyName("t")]   long   T,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    [property: JsonPropertyName("alt_ft")] double AltFt,
    [property: JsonPropertyName("gs_kt")]  double GsKt,

    [property: JsonPropertyName("hdg")]        double? Hdg = null,
    [property: JsonPropertyName("vs_fpm")]     double? VsFpm = null,
    [property: JsonPropertyName("on_gnd")]     bool?   OnGround = null,
    [property: JsonPropertyName("fuel_kg")]    double? FuelKg = null,
    [property: JsonPropertyName("ias_kt")]     double? IasKt = null,
    [property: JsonPropertyName("press_alt_ft")] double? PressAltFt = null,
    [property: JsonPropertyName("agl_ft")]     double? AglFt = null,
    [property: JsonPropertyName("pitch_deg")]  double? PitchDeg = null,
    [property: JsonPropertyName("bank_deg")]   double? BankDeg = null,

    [property: JsonPropertyName("gear_pct")]    double? GearPct = null,
    [property: JsonPropertyName("flaps_pct")]   double? FlapsPct = null,
    [property: JsonPropertyName("flaps_idx")]   int?    FlapsIdx = null,
    [property: JsonPropertyName("spoilers_pct")] double? SpoilersPct = null,
    [property: JsonPropertyName("light_landing")] bool? LightLanding = null,
    [property: JsonPropertyName("light_strobe")]  bool? LightStrobe = null,
    [property: JsonPropertyName("light_beacon")]  bool? LightBeacon = null,
    [property: JsonPropertyName("light_nav")]     bool? LightNav = null,
    [property: JsonPropertyName("light_taxi")]    bool? LightTaxi = null,
    [property: JsonPropertyName("light_logo")]    bool? LightLogo = null,
    [property: JsonPropertyName("autopilot")]     bool? Autopilot = null,
    [property: JsonPropertyName("engines_running")] int?  EnginesRunning = null,
    [property: JsonPropertyName("parking_brake")] bool? ParkingBrake = null,
    [property: JsonPropertyName("on_runway")]     bool? OnRunway = null,
    [property: JsonPropertyName("xpdr")]          int?  Xpdr = null,
    [property: JsonPropertyName("stall")]         bool? Stall = null,
    [property: JsonPropertyName("overspeed")]     bool? Overspeed = null,
    [property: JsonPropertyName("reversers")]     bool? Reversers = null,

    [property: JsonPropertyName("g_force")]       double? GForce = null,
    [property: JsonPropertyName("wind_kt")]       double? WindKt = null,
    [property: JsonPropertyName("wind_dir_deg")]  double? WindDirDeg = null,
    [property: JsonPropertyName("qnh_mb")]        double? QnhMb = null,
    [property: JsonPropertyName("sea_level_mb")]  double? SeaLevelMb = null,
    [property: JsonPropertyName("vis_m")]         double? VisM = null,
    [property: JsonPropertyName("precip")]        int?  Precip = null,
    [property: JsonPropertyName("surface_cond")]  int?  SurfaceCond = null,
    [property: JsonPropertyName("weight_kg")]     double? WeightKg = null,
    [property: JsonPropertyName("fuel_flow_kg_h")] double? FuelFlowKgH = null,
    [property: JsonPropertyName("ils_active")]    bool? IlsActive = null,
    [property: JsonPropertyName("gsi_needle")]    double? GsiNeedle = null,
    [property: JsonPropertyName("cdi_needle")]    double? CdiNeedle = null,
    [property: JsonPropertyName("flaps_max")]     int?  FlapsMax = null,
    [property: JsonPropertyName("squawk")]        int?  Squawk = null,
    [property: JsonPropertyName("throttle_pct")]  double? ThrottlePct = null);

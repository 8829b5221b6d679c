/*
 * Builds a synthetic recorded flight between two airports as timestamped position samples plus
 * discrete events. Simulate runs the phases in a fixed order: engine start and taxi-out, the
 * takeoff roll, an airborne loop that steps along the great circle with altitude from a
 * climb/descent profile, then touchdown, rollout, taxi-in and shutdown. Local functions capture
 * the shared mutable state (time, fuel, lights, gear, flaps), so each AddPoint and Event records
 * whatever was assigned before it, and moving an assignment changes the output. The mistakes names
 * and the cheat string switch in deviations from the normal profile, and the static helpers do the
 * spherical geometry in nautical miles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Replay;

public static class ReplayFlightSimulator
{
    /// <summary>
    /// Mean Earth radius in nautical miles, shared by the distance, offset and interpolation
    /// helpers.
    /// </summary>
    private const double EarthRadiusNm = 3440.065;
    [SuppressMessage("Maintainability", "S3776", Justification = "The replay profiles follow one phase of flight per block; splitting them obscures the continuous causal state transitions.")]
    public static ReplayFlight Simulate(ReplayAirport dep, ReplayAirport arr, long startT, string? cheat = null, double cruiseKt = 440, double fuelKgStart = 7000, IReadOnlyCollection<string>? mistakes = null, double vs0 = 105, ReplayRunway? depRunway = null, ReplayRunway? arrRunway = null)
    {
        double depLat, depLon, arrLat, arrLon;
        // With a runway, the route end is moved Disp metres along the runway heading from the
        // runway's coordinates; without one, the airport coordinates are used as they are.
        if (depRunway is null)
        {
            depLat = dep.Lat;
            depLon = dep.Lon;
        }
        else
        {
            (depLat, depLon) = OffsetMeters(depRunway.Lat, depRunway.Lon, depRunway.Hdg, depRunway.Disp);
        }

        if (arrRunway is null)
        {
            arrLat = arr.Lat;
            arrLon = arr.Lon;
        }
        else
        {
            (arrLat, arrLon) = OffsetMeters(arrRunway.Lat, arrRunway.Lon, arrRunway.Hdg, arrRunway.Disp);
        }
        double total = GreatCircleNm(depLat, depLon, arrLat, arrLon);
        // Mistake names are matched case-insensitively, so "Hard" and "hard" select the same
        // deviation.
        var points = new List<PositionPoint>(); var events = new List<FlightEvent>(); var bad = mistakes is null ? new HashSet<string>() : new HashSet<string>(mistakes, StringComparer.OrdinalIgnoreCase);
        // Climb ends at 90 NM or 35 % of the route, whichever is shorter. For a 200 NM route
        // climbNm is 70.
        double climbNm = Math.Min(90, total * 0.35), descentNm = 12;
        // Every airborne and arrival sample uses this single heading: the arrival runway heading
        // when one is given, otherwise the initial great-circle bearing.
        double bearingToArr = arrRunway?.Hdg ?? Bearing(depLat, depLon, arrLat, arrLon);
        double depHdg = depRunway?.Hdg ?? Bearing(depLat, depLon, arrLat, arrLon);
        // t is in milliseconds; every step advances it by 1000 per simulated second.
        long t = startT; double fuel = fuelKgStart; double flown = 0; bool onGround = true, onRunway = false;
        int engines = 0;
        double gear = 100, flaps = 0, spoilers = 0;
        bool landing = false, strobe = false, beacon = false, nav = true, taxi = false, logo = true;
        int xpdr = 3;
        double wind = 8, windDir, qnh, localQnh;
        double visM = 20000; int precip = 2, surfaceCond = 0;
        bool ilsActive = false;

        localQnh = bad.Contains("qnh") ? 1008 : 1015; qnh = localQnh;
        var done = new HashSet<string>();
        windDir = bearingToArr;
        // The crosswind check comes after the tailwind check, so it overrides it when both are
        // given; gusty keeps the chosen direction and raises speed to at least 18 kt.
        if (bad.Contains("tail") || bad.Contains("tailwind")) { wind = 16; windDir = (bearingToArr + 180) % 360; }
        if (bad.Contains("crosswind")) { wind = 36; windDir = (bearingToArr + 90) % 360; }
        if (bad.Contains("gusty")) { wind = Math.Max(wind, 18); precip = 4; surfaceCond = 1; visM = 1400; }

        // ===== DEPARTURE =====
        beacon = true;
        engines = bad.Contains("engines") ? 1 : 2;
        Event("engine_start");
        Lights();
        taxi = true;
        Lights();
        Taxi(15, 0);
        Taxi(120, bad.Contains("taxi") ? 38 : 15);
        if (!bad.Contains("strobe")) strobe = true;
        landing = true; taxi = false;
        Lights();
        xpdr = 4; Event("transponder", new Dictionary<string, object?> { ["mode"] = xpdr });
        onRunway = true;
        flaps = 25; Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 1 });
        Taxi(20, 0);
        // Takeoff roll
        for (int i = 0; i < 30; i += 5)
        {
            // Six samples 5 s apart at 30, 60, 90, 120, 150 and 150 kt, burning 120 kg in total.
            double gsRoll = Math.Min(150, 30 * (i / 5 + 1));
            fuel -= 20; AddPoint(t, depLat, depLon, 0, gsRoll, gsRoll, 0, depHdg);
            t += 5000;
        }
        onGround = false; onRunway = false;
        Event("takeoff", new Dictionary<string, object?> { ["fuelKg"] = Math.Round(fuel) });
        gear = 0; Event("gear", new Dictionary<string, object?> { ["pct"] = gear });

        // ===== FLIGHT =====
        while (flown < total - 0.05)
        {
            double remaining = total - flown;
            // Climb profile grows linearly to 35000 ft at climbNm. With climbNm 70 and 35 NM flown
            // it gives 17500 ft.
            double clb = flown / climbNm * 35000;
            // Descent limit in feet from the remaining distance: 400 ft per NM beyond 12 NM on top
            // of 3816 (which equals 318 × 12), 318 ft per NM inside 12 NM, and a quadratic fade
            // under 0.25 NM; all pieces meet, e.g. 20 NM gives 7016 ft.
            double desc = remaining > descentNm ? 3816 + 400 * (remaining - descentNm) : remaining < 0.25 ? 318 * remaining * (remaining / 0.25) : 318 * remaining;
            double target = Math.Max(0, Math.Min(35000, Math.Min(clb, desc)));
            // Keeps the first half mile above the runway, starting at 50 ft and rising by 600 ft
            // per NM flown.
            if (flown < 0.5) target = Math.Max(target, 50 + flown * 600);
            // Climb phase holds while the descent limit is still above the climb profile in the
            // first half of the route.
            bool phaseClimb = desc > clb && flown < total / 2;
            // Final approach speed is 1.3 × vs0 + 5; with the default vs0 of 105 that is 141.5 kt.
            double finalTarget = 1.3 * vs0 + 5, iasTarget = target > 10000 ? 280 : 250;
            if (phaseClimb && target < 1500) iasTarget = 170 + target / 1500 * 80;
            // From 20 to 12 NM the speed slides from 250 to 185 kt, from 12 to 4.5 NM it slides to
            // the final speed, and inside 4.5 NM it holds the final speed.
            if (!phaseClimb && remaining <= 20) iasTarget = remaining > descentNm ? Lerp(250, 185, (20 - remaining) / (20 - descentNm)) : remaining > 4.5 ? Lerp(185, finalTarget, (descentNm - remaining) / (descentNm - 4.5)) : finalTarget;
            if (!phaseClimb && bad.Contains("unstable") && remaining <= 6) iasTarget = finalTarget + 28;
            bool? overspeed = null;
            if (bad.Contains("fast") && target > 4000 && target < 7000 && phaseClimb)
            {
                iasTarget = 285; overspeed = true;
                OnceAt("overspeed-on", () => { Event("overspeed", new Dictionary<string, object?> { ["active"] = true }); });
            }
            else if (done.Contains("overspeed-on"))
            {
                overspeed = false;
                OnceAt("overspeed-off", () => { Event("overspeed", new Dictionary<string, object?> { ["active"] = false }); });
            }
            // Ground speed adds 0.004 kt per foot to the indicated speed. At 35000 ft and 280 kt
            // that gives 420 kt; with a 10 s interval one step covers about 1.17 NM.
            double speedKt = iasTarget + target * 0.004;
            int interval = target < 2500 ? 2 : 10;
            double stepNm = speedKt * interval / 3600;
            double lastAlt = points.Count == 0 ? 0 : points[^1].AltFt;
            // Vertical speed in feet per minute from the previous stored (rounded) altitude. A
            // rise from 2900 to 3000 ft over 10 s reports 600 fpm.
            double reportedVs = points.Count == 0 ? 1500 : (target - lastAlt) / interval * 60;
            flown = Math.Min(total, flown + stepNm);
            // The position is interpolated along the great circle by the fraction flown, so
            // samples follow the route rather than a straight line in degrees.
            var (lat, lon) = Midpoint(depLat, depLon, arrLat, arrLon, flown / total);
            t += interval * 1000; fuel -= (target > 20000 ? 0.7 : 1.1) * interval;
            // Above 5000 ft in climb the pressure setting switches to standard 1013.25; it returns
            // to the local value below 9000 ft in descent and keeps its last value in between.
            if (phaseClimb && target > 5000) qnh = 1013.25; else if (!phaseClimb && target < 9000) qnh = localQnh;
            if (!phaseClimb)
            {
                ilsActive = remaining <= 20;
                if (target < 10000) OnceAt("ll-on", () => { if (!bad.Contains("lights")) { landing = true; Lights(); } });
                if (remaining <= 14) OnceAt("flaps1", () => { flaps = 40; Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 2 }); });
                if (remaining <= 9) OnceAt("flaps2", () => { flaps = 70; Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 3 }); });
                // The gear comes down at 7 NM out, or only at 1.2 NM with the "unstable" mistake.
                if (remaining <= (bad.Contains("unstable") ? 1.2 : 7)) OnceAt("gear-down", () => { gear = 100; Event("gear", new Dictionary<string, object?> { ["pct"] = gear }); });
                if (remaining <= 5.5) OnceAt("flaps3", () => { flaps = 100; Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 4 }); });
            }
            else
            {
                ilsActive = false;
                if (target > 10000) OnceAt("ll-off", () => { if (!bad.Contains("lights")) { landing = false; Lights(); } });
                if (target > 3000) OnceAt("flaps-up", () => { flaps = 0; Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 0 }); });
            }
            // The window is about one step wide, so each cheat fires on the step that crosses its
            // route fraction. The position for this step was already computed, so the teleport
            // jump appears in the next sample.
            if (cheat == "teleport" && flown > total * 0.4 && flown < total * 0.4 + stepNm * 1.01) flown = total * 0.7;   // big along-track jump
            if (cheat == "fuel" && flown > total * 0.5 && flown < total * 0.5 + stepNm * 1.01) fuel += 3000;          // flat fuel jump
            if (cheat == "slew" && flown > total * 0.3 && flown < total * 0.3 + stepNm * 1.01) Event("slew");
            // In descent below 60 ft the reported vertical speed is fixed at -180 fpm, and inside
            // 10 NM the bank value is 2 instead of 1.
            AddPoint(t, lat, lon, target, speedKt, iasTarget, (!phaseClimb && target < 60) ? -180 : reportedVs, bearingToArr, bank: !phaseClimb && remaining < 10 ? 2 : 1, overspeed: overspeed);
        }

        // ===== ARRIVAL =====
        double touchFpm = bad.Contains("hard") ? -780 : -180;
        onGround = true; onRunway = true;
        // The touchdown event carries this point, but the rollout samples below repeat it without
        // moving.
        var (touchLat, touchLon) = TouchdownPoint(arrLat, arrLon, bearingToArr, bad, arrRunway);
        Event("touchdown", new Dictionary<string, object?> { ["fpm"] = touchFpm, ["g"] = bad.Contains("hard") ? 2.1 : 1.1, ["lat"] = touchLat, ["lon"] = touchLon });
        spoilers = 100; Event("spoilers", new Dictionary<string, object?> { ["pct"] = spoilers });
        for (int i = 0; i < 40; i += 5)
        {
            fuel -= 2;
            // Eight rollout samples. Normally speed falls by 15 kt per sample from 130 to 25 kt;
            // with "overrun" it falls from 150 to 115 kt.
            double rollGs = bad.Contains("overrun") ? Math.Max(45, 150 - i) : Math.Max(25, 130 - i * 3);
            AddPoint(t, touchLat, touchLon, 0, rollGs, rollGs, 0, bearingToArr);
            t += 5000;
        }
        landing = false; strobe = false; taxi = true; flaps = 0; spoilers = 0;
        onRunway = false;
        Lights(); Event("flaps", new Dictionary<string, object?> { ["pct"] = flaps, ["idx"] = 0 }); Event("spoilers", new Dictionary<string, object?> { ["pct"] = spoilers });
        for (int i = 0; i < 90; i += 5)
        {
            fuel -= 3;
            AddPoint(t, arrLat, arrLon, 0, 15, 15, 0, bearingToArr);
            t += 5000;
        }
        AddPoint(t, arrLat, arrLon, 0, 0, 0, 0, bearingToArr);
        t += 5000; engines = 0; beacon = false; taxi = false;
        Event("engine_stop"); Event("parked");
        Lights();
        for (int i = 0; i < 20; i += 5) { AddPoint(t, arrLat, arrLon, 0, 0, 0, 0, bearingToArr); t += 5000; }

        // The flight ends 2 s after the last sample's time step.
        return new ReplayFlight(points, events, t + 2000);

        void Event(string type, IReadOnlyDictionary<string, object?>? data = null) => events.Add(new FlightEvent(t, type, data));
        void Lights() => Event("lights", new Dictionary<string, object?> { ["landing"] = landing, ["strobe"] = strobe, ["beacon"] = beacon, ["nav"] = nav, ["taxi"] = taxi, ["logo"] = logo });
        // Runs act only the first time a key is seen; the done set is also read directly to decide
        // when to emit the overspeed-off event.
        void OnceAt(string key, Action act) { if (done.Add(key)) act(); }
        void Taxi(int seconds, double gs)
        {
            for (int i = 0; i < seconds; i += 5)
            {
                fuel -= 2;
                AddPoint(t, depLat, depLon, 0, gs, gs, 0, depHdg);
                t += 5000;
            }
        }
        void AddPoint(long recordedUnixTime, double lat, double lon, double alt, double gs, double ias, double vs, double hdg, double bank = 1, bool? overspeed = null, bool? stall = null)
        {
            // Gusty wind cycles through offsets -5, -3, -1, +1, +3 and +5 kt by sample index; at
            // 18 kt that gives 13 to 23 kt, clamped at zero below.
            double gust = bad.Contains("gusty") ? wind + (points.Count % 6 - 2.5) * 2 : wind;
            // Fills the sample positionally with derived values: a second altitude 150 ft higher,
            // weight as 63000 plus fuel, a flap index of round(flaps / 25) (40 % gives 2, 70 %
            // gives 3), a stopped flag when on the ground under 1 kt, and fuel flow per engine of
            // 250 on the ground, 1260 above 20000 ft, otherwise 1980.
            points.Add(new PositionPoint(recordedUnixTime, lat, lon, Math.Round(alt), Math.Round(gs * 10) / 10, Math.Round(hdg), Math.Round(vs), onGround, Math.Round(fuel), Math.Round(ias), Math.Round(alt + 150), Math.Round(alt), onGround ? 0 : 3, bank, gear, flaps, (int)Math.Round(flaps / 25.0), spoilers, landing, strobe, beacon, nav, taxi, logo, alt > 3000 && !onGround, engines, gs < 1 && onGround, onRunway, xpdr, stall, overspeed, false, 1.0, Math.Round(Math.Max(0, gust), 1), windDir, qnh, localQnh, visM, precip, surfaceCond, Math.Round(63000 + fuel), engines == 0 ? 0 : engines * (onGround ? 250 : alt > 20000 ? 1260 : 1980), ilsActive, ilsActive ? 0 : null, ilsActive ? 0 : null, null, null, null));
        }
    }

    /// <summary>
    /// With a runway and neither "long" nor "short", touchdown is 450 m along the heading and, with
    /// "offcenter", 55 m to the right. Otherwise the point is offset in NM from the route end: 1 NM
    /// for long, 0.05 NM short of it for short, 0.25 NM by default, plus 0.03 NM right with
    /// offcenter.
    /// </summary>
    private static (double Latitude, double Longitude) TouchdownPoint(double lat, double lon, double bearing, IReadOnlySet<string> mistakes, ReplayRunway? runway)
    {
        if (runway != null && !mistakes.Contains("long") && !mistakes.Contains("short"))
        {
            const double touchdownMeters = 450;
            double lateralMeters = mistakes.Contains("offcenter") ? 55 : 0;
            var touch = OffsetMeters(lat, lon, bearing, touchdownMeters);
            return lateralMeters == 0 ? touch : OffsetMeters(touch.Latitude, touch.Longitude, bearing + 90, lateralMeters);
        }

        double longNm = mistakes.Contains("long") ? 1 : mistakes.Contains("short") ? -0.05 : 0.25;
        double latNm = mistakes.Contains("offcenter") ? 0.03 : 0;
        var point = OffsetNm(lat, lon, bearing, longNm);
        return latNm == 0 ? point : OffsetNm(point.Latitude, point.Longitude, bearing + 90, latNm);
    }

    private static (double Latitude, double Longitude) OffsetMeters(double lat, double lon, double bearing, double meters)
        => OffsetNm(lat, lon, bearing, meters / 1852.0);

    private static (double Latitude, double Longitude) OffsetNm(double lat, double lon, double bearing, double distanceNm)
    {
        // Spherical destination-point formula: the distance becomes an angle by dividing by the
        // Earth radius, and the result is converted back to degrees.
        double angularDistance = distanceNm / EarthRadiusNm;
        double bearingRadians = Rad(bearing);
        double latRadians = Rad(lat), lonRadians = Rad(lon);
        double latOut = Math.Asin(Math.Sin(latRadians) * Math.Cos(angularDistance)
            + Math.Cos(latRadians) * Math.Sin(angularDistance) * Math.Cos(bearingRadians));
        double lonOut = lonRadians + Math.Atan2(Math.Sin(bearingRadians) * Math.Sin(angularDistance)
            * Math.Cos(latRadians), Math.Cos(angularDistance) - Math.Sin(latRadians) * Math.Sin(latOut));
        return (Deg(latOut), Deg(lonOut));
    }

    /// <summary>
    /// f is clamped to the range 0 to 1, so the result never overshoots a or b.
    /// </summary>
    private static double Lerp(double a, double b, double f) => a + (b - a) * Math.Max(0, Math.Min(1, f));
    public static double GreatCircleNm(double latA, double lonA, double latB, double lonB)
    {
        // Haversine distance between two points, returned in nautical miles.
        double a = Math.Pow(Math.Sin(Rad(latB - latA) / 2), 2) + Math.Cos(Rad(latA)) * Math.Cos(Rad(latB)) * Math.Pow(Math.Sin(Rad(lonB - lonA) / 2), 2);
        return 2 * EarthRadiusNm * Math.Asin(Math.Sqrt(a));
    }
    private static (double Latitude, double Longitude) Midpoint(double latA, double lonA, double latB, double lonB, double fraction)
    {
        double delta = GreatCircleNm(latA, lonA, latB, lonB) / EarthRadiusNm;
        // Spherical linear interpolation weights: fraction 0 returns point A and fraction 1
        // returns point B.
        double wa = Math.Sin((1 - fraction) * delta) / Math.Sin(delta), wb = Math.Sin(fraction * delta) / Math.Sin(delta);
        double x = wa * Math.Cos(Rad(latA)) * Math.Cos(Rad(lonA)) + wb * Math.Cos(Rad(latB)) * Math.Cos(Rad(lonB));
        double y = wa * Math.Cos(Rad(latA)) * Math.Sin(Rad(lonA)) + wb * Math.Cos(Rad(latB)) * Math.Sin(Rad(lonB));
        return (Deg(Math.Atan2(wa * Math.Sin(Rad(latA)) + wb * Math.Sin(Rad(latB)), Math.Sqrt(x * x + y * y))), Deg(Math.Atan2(y, x)));
    }
    /// <summary>
    /// Initial great-circle bearing from A to B, shifted by 360 and taken modulo 360 so the result
    /// lies in the range 0 up to, but not including, 360.
    /// </summary>
    private static double Bearing(double latA, double lonA, double latB, double lonB) => (Deg(Math.Atan2(Math.Sin(Rad(lonB - lonA)) * Math.Cos(Rad(latB)), Math.Cos(Rad(latA)) * Math.Sin(Rad(latB)) - Math.Sin(Rad(latA)) * Math.Cos(Rad(latB)) * Math.Cos(Rad(lonB - lonA)))) + 360) % 360;
    private static double Rad(double degrees) => degrees * Math.PI / 180;
    private static double Deg(double radians) => radians * 180 / Math.PI;
}

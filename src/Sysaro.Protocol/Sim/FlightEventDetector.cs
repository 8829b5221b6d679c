/*
 * Turns a stream of simulator snapshots into discrete flight events by comparing each snapshot
 * with the one before it. Observe is called once per snapshot in time order. Between calls it
 * keeps the previous snapshot, a rolling one-second queue of snapshots, a latch for the parked
 * event and an in-progress touchdown. The first call only reports conditions already active; later
 * calls report edges such as engine start, takeoff, pause or a changed control setting. Touchdowns
 * are held in a nested record for one further snapshot so that later fast samples can refine the
 * landing rate and g values.
 */
using System.Linq;
using System.Text.Json;
using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Sim;

/// <summary>
/// Holds per-stream state, so each independent snapshot stream needs its own instance.
/// </summary>
public sealed class FlightEventDetector
{
    /// <summary>
    /// Last snapshot seen. It is null only before the first Observe call, which is how the first
    /// call is recognised.
    /// </summary>
    private SimSnapshot? _previous;
    /// <summary>
    /// Touchdown waiting for its follow-up snapshot; null when no landing is being evaluated.
    /// </summary>
    private PendingTouchdown? _pendingTouchdown;
    /// <summary>
    /// Latches the parked event so it fires once per ground phase; takeoff clears it again.
    /// </summary>
    private bool _parkedSent;
    /// <summary>
    /// Snapshots from the last 1000 ms, including the current one, used when fast samples give no
    /// vertical speed for a touchdown.
    /// </summary>
    private readonly Queue<SimSnapshot> _recentSamples = new();

    /// <summary>
    /// Returns the events for one snapshot in a fixed order, or an empty list when nothing changed.
    /// Snapshots must arrive in time order because every check compares against the immediately
    /// preceding one.
    /// </summary>
    public IReadOnlyList<FlightEvent> Observe(SimSnapshot snapshot)
    {
        var events = new List<FlightEvent>();
        // Queued before any other step so that the touchdown fallback below already sees the
        // current snapshot.
        TrackRecentSample(snapshot);
        if (_previous is null)
        {
            // With no earlier snapshot there are no edges, so only conditions already true are
            // reported and all edge checks are skipped.
            AddInitialStateEvents(snapshot, events);
            _previous = snapshot;
            return events;
        }

        // Engine edges need a known value on both sides, so a change from or to null emits
        // nothing.
        if (_previous.EngineRunning == false && snapshot.EngineRunning == true)
            events.Add(new FlightEvent(snapshot.T, "engine_start"));
        if (_previous.EngineRunning == true && snapshot.EngineRunning == false)
            events.Add(new FlightEvent(snapshot.T, "engine_stop"));

        // Unlike the engine checks, a null previous value counts as inactive here, so null to true
        // also fires.
        if (_previous.PushbackActive != true && snapshot.PushbackActive == true)
            events.Add(new FlightEvent(snapshot.T, "pushback"));

        AddStateChangeEvents(snapshot, events);

        // Leaving the ground counts as takeoff only above 40 knots ground speed; a slower lift-off
        // emits nothing. Takeoff also re-arms the parked event.
        if (_previous.OnGround && !snapshot.OnGround && snapshot.GroundSpeedKt > 40)
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "takeoff",
                OptionalData(("fuelKg", snapshot.FuelKg))));
            _parkedSent = false;
        }

        // On the snapshot where ground contact starts, a new pending touchdown replaces any
        // earlier one. It is seeded with the strongest descent rate seen in the preceding second.
        if (!_previous.OnGround && snapshot.OnGround)
        {
            _pendingTouchdown = PendingTouchdown.FromTransition(snapshot, LowestVerticalSpeedLastSecond(snapshot));
        }

        // The pending touchdown is also observed on the transition snapshot itself, which raises
        // its count to 1. The next snapshot raises it to 2 and emits the event, stamped with the
        // transition time. It keeps being refined even if the aircraft has left the ground in
        // between.
        if (_pendingTouchdown is not null)
        {
            _pendingTouchdown = _pendingTouchdown.Observe(snapshot);
            if (_pendingTouchdown.ShouldEmit)
            {
                events.Add(_pendingTouchdown.ToEvent());
                _pendingTouchdown = null;
            }
        }

        if (_previous.Paused != true && snapshot.Paused == true)
            events.Add(new FlightEvent(snapshot.T, "pause"));
        if (_previous.Paused == true && snapshot.Paused != true)
            events.Add(new FlightEvent(snapshot.T, "unpause"));

        if (_previous.Slew != true && snapshot.Slew == true)
            events.Add(new FlightEvent(snapshot.T, "slew"));

        if (_previous.Crashed != true && snapshot.Crashed == true)
            events.Add(new FlightEvent(snapshot.T, "crash"));

        // Parked needs the engine known to be off; a null engine state never counts. Because the
        // first call returns early, the earliest this can fire is the second snapshot.
        if (!_parkedSent && snapshot.OnGround && snapshot.GroundSpeedKt < 1
            && snapshot.EngineRunning == false)
        {
            events.Add(new FlightEvent(snapshot.T, "parked"));
            _parkedSent = true;
        }

        // Refuel is a jump of more than 50 kg between two consecutive snapshots on the ground.
        // Fuel added in steps of 50 kg or less per snapshot is never reported, and each larger
        // jump fires again.
        if (snapshot.OnGround
            && _previous.FuelKg is { } previousFuel
            && snapshot.FuelKg is { } currentFuel
            && currentFuel > previousFuel + 50)
        {
            events.Add(new FlightEvent(snapshot.T, "refuel"));
        }

        // Stored last so that every check above compared against the prior snapshot.
        _previous = snapshot;
        return events;
    }

    /// <summary>
    /// Reports only flags that are true; gear, flaps, lights and other settings get no event until
    /// they change.
    /// </summary>
    private static void AddInitialStateEvents(SimSnapshot snapshot, List<FlightEvent> events)
    {
        if (snapshot.EngineRunning == true)
            events.Add(new FlightEvent(snapshot.T, "engine_start"));
        if (snapshot.Paused == true)
            events.Add(new FlightEvent(snapshot.T, "pause"));
        if (snapshot.Slew == true)
            events.Add(new FlightEvent(snapshot.T, "slew"));
        if (snapshot.Crashed == true)
            events.Add(new FlightEvent(snapshot.T, "crash"));
    }

    /// <summary>
    /// Each setting is compared only with the previous snapshot, so a value that drifts by no more
    /// than the tolerance per snapshot never emits.
    /// </summary>
    private void AddStateChangeEvents(SimSnapshot snapshot, List<FlightEvent> events)
    {
        if (_previous is not { } previous)
            return;

        // The tolerance is strict: 0 to 1 percent emits nothing, while 0 to 1.5 emits a gear event
        // with pct 1.5.
        if (Changed(previous.GearPct, snapshot.GearPct, 1))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "gear",
                OptionalData(("pct", Round(snapshot.GearPct)))));
        }

        // A change in either the percentage or the detent index is enough; both values go in the
        // payload when known.
        if (Changed(previous.FlapsPct, snapshot.FlapsPct, 1) || Changed(previous.FlapsIdx, snapshot.FlapsIdx))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "flaps",
                OptionalData(
                    ("pct", Round(snapshot.FlapsPct)),
                    ("idx", snapshot.FlapsIdx))));
        }

        // One lights event covers any of the six switches and carries every known switch state,
        // not only the changed one.
        if (Changed(previous.LightLanding, snapshot.LightLanding)
            || Changed(previous.LightStrobe, snapshot.LightStrobe)
            || Changed(previous.LightBeacon, snapshot.LightBeacon)
            || Changed(previous.LightNav, snapshot.LightNav)
            || Changed(previous.LightTaxi, snapshot.LightTaxi)
            || Changed(previous.LightLogo, snapshot.LightLogo))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "lights",
                OptionalData(
                    ("landing", snapshot.LightLanding),
                    ("strobe", snapshot.LightStrobe),
                    ("beacon", snapshot.LightBeacon),
                    ("nav", snapshot.LightNav),
                    ("taxi", snapshot.LightTaxi),
                    ("logo", snapshot.LightLogo))));
        }

        if (Changed(previous.SpoilersPct, snapshot.SpoilersPct, 1))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "spoilers",
                OptionalData(("pct", Round(snapshot.SpoilersPct)))));
        }

        if (Changed(previous.Autopilot, snapshot.Autopilot))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "autopilot",
                OptionalData(("on", snapshot.Autopilot))));
        }

        if (Changed(previous.Xpdr, snapshot.Xpdr))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "transponder",
                OptionalData(("mode", snapshot.Xpdr))));
        }

        if (Changed(previous.ParkingBrake, snapshot.ParkingBrake))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "parking_brake",
                OptionalData(("on", snapshot.ParkingBrake))));
        }

        if (Changed(previous.Stall, snapshot.Stall))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "stall",
                OptionalData(("active", snapshot.Stall))));
        }

        if (Changed(previous.Overspeed, snapshot.Overspeed))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "overspeed",
                OptionalData(("active", snapshot.Overspeed))));
        }

        if (Changed(previous.Reversers, snapshot.Reversers))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "reversers",
                OptionalData(("active", snapshot.Reversers))));
        }

        // The rate must change by more than 0.01 and is reported unrounded.
        if (Changed(previous.SimRate, snapshot.SimRate, 0.01))
        {
            events.Add(new FlightEvent(
                snapshot.T,
                "sim_rate",
                OptionalData(("rate", snapshot.SimRate))));
        }
    }

    /// <summary>
    /// Builds the event payload from name and value pairs, dropping null values and returning null
    /// rather than an empty dictionary. Names must be distinct within a call, because ToDictionary
    /// throws on duplicate keys.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? OptionalData(
        params (string Name, object? Value)[] values)
    {
        var data = values
            .Where(value => value.Value is not null)
            .ToDictionary(value => value.Name, value => value.Value)!;
        return data.Count == 0 ? null : data;
    }

    /// <summary>
    /// True only when both values are known and differ by more than the tolerance; a missing value
    /// on either side is never a change.
    /// </summary>
    private static bool Changed(double? previous, double? current, double tolerance)
    {
        return previous is not null && current is not null &&
               Math.Abs(previous.Value - current.Value) > tolerance;
    }

    private static bool Changed(int? previous, int? current)
    {
        return previous is not null && current is not null && previous != current;
    }

    private static bool Changed(bool? previous, bool? current)
    {
        return previous is not null && current is not null && previous != current;
    }

    /// <summary>
    /// Keeps one decimal; Math.Round uses round-half-to-even by default.
    /// </summary>
    private static double? Round(double? value)
    {
        return value is null ? null : Math.Round(value.Value, 1);
    }

    /// <summary>
    /// Drops queued snapshots more than 1000 ms older than the current one. The current snapshot
    /// always stays because its age is zero.
    /// </summary>
    private void TrackRecentSample(SimSnapshot snapshot)
    {
        _recentSamples.Enqueue(snapshot);
        while (_recentSamples.Count > 0 && snapshot.T - _recentSamples.Peek().T > 1000)
            _recentSamples.Dequeue();
    }

    /// <summary>
    /// Returns the most negative vertical speed, the strongest descent, from the last second. Fast
    /// samples aged 0 to 1000 ms relative to this snapshot are preferred. Only when none of them
    /// has a value does it fall back to the queued snapshots. Min over nullable doubles skips nulls
    /// and yields null when nothing is left.
    /// </summary>
    private double? LowestVerticalSpeedLastSecond(SimSnapshot snapshot)
    {
        var fromFastSamples = snapshot.FastSamples?
            .Where(sample =>
            {
                var age = snapshot.T - sample.T;
                return age >= 0 && age <= 1000;
            })
            .Select(sample => sample.VerticalSpeedFpm)
            .Where(value => value.HasValue)
            .DefaultIfEmpty()
            .Min();
        if (fromFastSamples.HasValue)
            return fromFastSamples;

        return _recentSamples
            .Where(sample => snapshot.T - sample.T <= 1000)
            .Select(sample => sample.VerticalSpeedFpm)
            .Where(value => value.HasValue)
            .DefaultIfEmpty()
            .Min();
    }

    /// <summary>
    /// Captures a landing at the ground-contact snapshot and accumulates the worst values seen over
    /// later snapshots. Each Observe returns a new copy rather than changing this one.
    /// </summary>
    private sealed record PendingTouchdown(
        long T,
        double? Lat,
        double? Lon,
        double? G,
        double? RawFpm,
        double? LowestVerticalSpeedFpm,
        int SamplesAfterTransition,
        double? ImpactG = null)
    {
        /// <summary>
        /// Two observations means the transition snapshot plus the one after it.
        /// </summary>
        public bool ShouldEmit => SamplesAfterTransition >= 2;

        public static PendingTouchdown FromTransition(SimSnapshot snapshot, double? lowestVerticalSpeedFpm)
        {
            return new PendingTouchdown(
                snapshot.T,
                snapshot.Lat,
                snapshot.Lon,
                snapshot.TouchdownG,
                snapshot.TouchdownFpm,
                lowestVerticalSpeedFpm,
                0);
        }

        /// <summary>
        /// Merges one more snapshot. The raw touchdown rate keeps the reading with the largest
        /// magnitude, and the lowest vertical speed takes the minimum of the stored value, the
        /// pre-touchdown fast samples and this snapshot's own value. Both g values keep the largest
        /// magnitude.
        /// </summary>
        public PendingTouchdown Observe(SimSnapshot snapshot)
        {
            var rawFpm = RawFpm;
            if (snapshot.TouchdownFpm is { } touchdownFpm
                && (rawFpm is null || Math.Abs(touchdownFpm) > Math.Abs(rawFpm.Value)))
            {
                rawFpm = touchdownFpm;
            }

            var lowest = LowestVerticalSpeedFpm;
            // The window is anchored at the touchdown time, not at this snapshot's time, so later
            // fast samples only add readings from before contact.
            var windowLowest = LowestVerticalSpeedInTouchdownWindow(T, snapshot.FastSamples);
            if (windowLowest is { } windowValue && (lowest is null || windowValue < lowest))
                lowest = windowValue;
            // This snapshot's own vertical speed counts even after contact, so a rate read after
            // touchdown can still become the lowest.
            if (snapshot.VerticalSpeedFpm is { } verticalSpeed && (lowest is null || verticalSpeed < lowest))
                lowest = verticalSpeed;

            return this with
            {
                G = MaxAbs(MaxAbs(G, snapshot.TouchdownG), PeakGInTouchdownWindow(T, snapshot.FastSamples)),
                ImpactG = MaxAbs(ImpactG, ImpactGInTouchdownWindow(T, snapshot.FastSamples)),
                RawFpm = rawFpm,
                LowestVerticalSpeedFpm = lowest,
                SamplesAfterTransition = SamplesAfterTransition + 1,
            };
        }

        public FlightEvent ToEvent()
        {
            // Prefers the raw touchdown rate and falls back to the lowest vertical speed. Either
            // way the sign is forced negative, so 250 and -250 both report fpm as -250.
            var fpm = RawFpm is { } raw
                ? -Math.Abs(raw)
                : LowestVerticalSpeedFpm is { } lowest
                    ? -Math.Abs(lowest)
                    : (double?)null;
            // Only the impact g is rounded, to two decimals; the other values are reported as
            // accumulated.
            return new FlightEvent(T, "touchdown", OptionalData(
                ("fpm", fpm),
                ("rawFpm", RawFpm),
                ("lowestVsFpmLastSecond", LowestVerticalSpeedFpm),
                ("g", G),
                ("gImpact", ImpactG is { } impact ? Math.Round(impact, 2) : (double?)null),
                ("lat", Lat),
                ("lon", Lon)));
        }

        /// <summary>
        /// Returns whichever value has the larger magnitude, keeping its sign. A tie keeps left,
        /// and a null side yields the other: (1.2, -1.5) gives -1.5.
        /// </summary>
        private static double? MaxAbs(double? left, double? right)
        {
            if (left is null)
                return right;
            if (right is null)
                return left;
            return Math.Abs(right.Value) > Math.Abs(left.Value) ? right : left;
        }

        /// <summary>
        /// Estimates impact g from how fast vertical speed rises in fast samples from 400 ms before
        /// to 900 ms after touchdown. T is in milliseconds, as the /1000d conversion to seconds
        /// shows.
        /// </summary>
        private static double? ImpactGInTouchdownWindow(long touchdownT, IReadOnlyList<SimFastSample>? samples)
        {
            var ordered = (samples ?? Array.Empty<SimFastSample>())
                .Where(sample => sample.VerticalSpeedFpm.HasValue
                                 && sample.T >= touchdownT - 400
                                 && sample.T <= touchdownT + 900)
                .OrderBy(sample => sample.T)
                .ToList();

            // Starting at zero means only a rising vertical speed, a slowing descent, counts; a
            // window with no such rise returns null.
            double maxDeceleration = 0;
            for (var i = 0; i < ordered.Count; i++)
            {
                for (var j = i + 1; j < ordered.Count; j++)
                {
                    var dt = (ordered[j].T - ordered[i].T) / 1000d;
                    // Pairs closer than 0.04 s are skipped. The samples are sorted by time, so
                    // once a pair is more than 0.5 s apart every later j is too, hence the break.
                    if (dt < 0.04)
                        continue;
                    if (dt > 0.5)
                        break;
                    // The fpm difference divided by 60 gives ft/s, and dividing by dt gives ft/s².
                    var deceleration = (ordered[j].VerticalSpeedFpm!.Value - ordered[i].VerticalSpeedFpm!.Value) / 60d / dt;
                    maxDeceleration = Math.Max(maxDeceleration, deceleration);
                }
            }

            // Converts to g with 32.174 ft/s² and adds 1 g. Example: -600 fpm to 0 over 0.2 s
            // gives 10 ft/s / 0.2 = 50 ft/s², about 1.55 g, so about 2.55 g.
            return maxDeceleration > 0 ? 1 + maxDeceleration / 32.174 : null;
        }

        /// <summary>
        /// Largest-magnitude G among fast samples from 500 ms before to 1500 ms after touchdown.
        /// Returns null when there are no samples or none has a G value.
        /// </summary>
        private static double? PeakGInTouchdownWindow(long touchdownT, IReadOnlyList<SimFastSample>? samples)
        {
            if (samples is null)
                return null;

            return samples
                .Where(sample => sample.T >= touchdownT - 500 && sample.T <= touchdownT + 1500)
                .Select(sample => sample.G)
                .Where(value => value.HasValue)
                .Aggregate((double?)null, MaxAbs);
        }

        /// <summary>
        /// Most negative vertical speed among fast samples in the 1000 ms up to and including the
        /// touchdown time; the non-negative age check excludes later samples.
        /// </summary>
        private static double? LowestVerticalSpeedInTouchdownWindow(long touchdownT, IReadOnlyList<SimFastSample>? samples)
        {
            if (samples is null)
                return null;

            return samples
                .Where(sample =>
                {
                    var age = touchdownT - sample.T;
                    return age >= 0 && age <= 1000;
                })
                .Select(sample => sample.VerticalSpeedFpm)
                .Where(value => value.HasValue)
                .DefaultIfEmpty()
                .Min();
        }
    }
}

namespace Sysaro.Protocol.Sim;

/// <summary>
/// Pure, host-free policy for WHEN a flight position should be queued.
/// Ported byte-for-byte from the simConnect addon's <c>interval_ms</c> +
/// the position enqueue gate (<c>main.lua</c>) so it is unit-testable
/// without SimConnect or a DLL.
/// </summary>
public sealed class PositionSamplingPlan
{
    // The first telemetry frame ALWAYS queues; then a
    // frame queues only when the adaptive interval since the last queue has
    // elapsed. Regime (host-side): on ground > 40 kt → 1000 ms; on ground
    // otherwise → 5000 ms; airborne below 2500 ft AGL → 1000 ms;
    // else 10000 ms (see IntervalMs for the exact thresholds).
    private long? _lastQueuedT;

    /// <summary>Returns true if the caller should queue this snapshot now.</summary>
    /// <param name="t">Monotonic game clock (ms) of the candidate frame.</param>
    /// <param name="onGround">Host on_ground, or null.</param>
    /// <param name="groundSpeedKt">Host GS (kn), or null.</param>
    /// <param name="aglFt">Host AGL (ft), or null.</param>
    public bool ShouldQueue(long t, bool? onGround, double? groundSpeedKt, double? aglFt)
    {
        // The first frame always queues and anchors the interval; nothing earlier gates it.
        if (_lastQueuedT is null)
        {
            _lastQueuedT = t;   // no client join gate — anchor the interval on the first frame
            return true;
        }
        // The interval is measured from the last queued frame, not the last frame seen. Airborne
        // at 1000 ft AGL gives 1000 ms, so last+999 is skipped and last+1000 queues. A clock that
        // steps backwards gives a negative gap and skips.
        if (t - _lastQueuedT < IntervalMs(onGround, groundSpeedKt, aglFt))
            return false;
        _lastQueuedT = t;
        return true;
    }

    /// <summary>
    /// Adaptive sampling interval (ms) for the current regime; mirrors
    /// <c>interval_ms</c>. An unknown on-ground state or AGL falls through
    /// to the long interval.
    /// </summary>
    /// <param name="onGround">Host on_ground, or null.</param>
    /// <param name="groundSpeedKt">Host GS (kn), or null.</param>
    /// <param name="aglFt">Host AGL (ft), or null.</param>
    public static long IntervalMs(bool? onGround, double? groundSpeedKt, double? aglFt)
    {
        // A null ground speed on the ground is not above 40, so it gets 5000 ms.
        if (onGround == true)
            return groundSpeedKt > 40 ? 1000L : 5000L;
        // Exactly 2500 ft AGL falls through to the long interval.
        if (onGround == false && aglFt is not null && aglFt < 2500)
            return 1000L;
        return 10000L;
    }
}

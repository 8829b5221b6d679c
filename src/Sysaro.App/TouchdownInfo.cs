namespace Sysaro.App;

/// <summary>The figures of a landing as the simulator reports them.</summary>
/// <param name="Fpm">Vertical speed at touchdown, feet a minute.</param>
/// <param name="G">Peak load at touchdown.</param>
/// <param name="WindKt">The wind at the surface, knots.</param>
/// <param name="WindDirDeg">The direction of that wind, degrees.</param>
/// <param name="HeadwindKt">The share of it blowing on the nose.</param>
/// <param name="CrosswindKt">The share of it blowing across.</param>
public sealed record TouchdownInfo(
    long T,
    double? Fpm,
    double? G,
    double? WindKt,
    double? WindDirDeg,
    double? HeadwindKt,
    double? CrosswindKt);

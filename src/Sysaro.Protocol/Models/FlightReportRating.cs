/*
 * Immutable records describing a flight report's rating: optional score, grade and penalty, plus
 * violations, per-rule checks, rules left unchecked, and optional conditions and bonuses.
 */
using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Models;

/// <summary>
/// Penalty is nullable, so a check can carry no penalty value.
/// </summary>
public sealed record RatingCheck(string Rule, string Label, string Source, string Status, string Note, double? Penalty);

/// <summary>
/// Conditions, LandingConditions and Bonuses default to null when a caller omits them.
/// </summary>
public sealed record FlightReportRating(
    double? Score,
    string? Grade,
    double? Penalty,
    IReadOnlyList<RatingViolation> Violations,
    IReadOnlyList<RatingCheck> Checks,
    IReadOnlyList<string> NotChecked,
    RatingConditions? Conditions = null,
    RatingConditions? LandingConditions = null,
    IReadOnlyList<RatingBonus>? Bonuses = null);

using System.Text.Json.Serialization;

namespace Sysaro.Protocol.Models;

/// <summary>
/// Rating für einen Flug: `Score` (optional) ist die Gesamtnote, `Grade` die daraus abgeleitete Bewertung. `Violations` listet die
/// Regelverstöße — leer heißt: sauber. `NotChecked` nennt, was nicht geprüft werden konnte. `Conditions` beschreibt die Bedingungen, unter
/// denen der Flug stattfand, `LandingConditions` dieselben für die Landung. `Bonuses` listet Bonuspunkte. Optionale Felder sind null, wo keine
/// Daten vorliegen.
/// </summary>
public sealed record FlightRating(
    [property: JsonPropertyName("score")] double? Score,
    [property: JsonPropertyName("grade")] string Grade,
    IReadOnlyList<RatingViolation> Violations,
    IReadOnlyList<string> NotChecked,
    [property: JsonPropertyName("conditions")] RatingConditions? Conditions = null,
    [property: JsonPropertyName("landingConditions")] RatingConditions? LandingConditions = null,
    IReadOnlyList<RatingBonus>? Bonuses = null);

/// <summary>
/// Regelverstoß — `Rule` ist der Regel-Slug, `Label` der Anzeigename, `Source` wo es nachzulesen ist, `T` der Zeitstempel, `Detail` die
/// Messdetails, `Penalty` der Punkte-Abzug dieses einen Verstoßes.
/// </summary>
public sealed record RatingViolation(
    [property: JsonPropertyName("rule")] string Rule,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("t")] long? T,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("penalty")] double? Penalty);

/// <summary>
/// Bonuspunkt — Regel, Anzeigename, Quelle, Zeitstempel, Details und die vergebenen Punkte. Alle Felder optional.
/// </summary>
public sealed record RatingBonus(
    [property: JsonPropertyName("rule")] string? Rule = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("t")] long? T = null,
    [property: JsonPropertyName("detail")] string? Detail = null,
    [property: JsonPropertyName("points")] double? Points = null);

/// <summary>
/// Wetter-/Bahn-Kontext: Kopfwind, Seitenwind, Rückenwind und Böen (Kt), Sicht (m), Niederschlag, Untergrund, Nacht-Flag, Faktor,
/// Hinweise und Schwierigkeitsfaktor. Alle Felder optional; null, wo keine Daten vorliegen.
/// </summary>
public sealed record RatingConditions(
    [property: JsonPropertyName("headwindKt")] double? HeadwindKt = null,
    [property: JsonPropertyName("crosswindKt")] double? CrosswindKt = null,
    [property: JsonPropertyName("tailwindKt")] double? TailwindKt = null,
    [property: JsonPropertyName("gustKt")] double? GustKt = null,
    [property: JsonPropertyName("gustsKt")] double? GustsKt = null,
    [property: JsonPropertyName("visibilityM")] double? VisibilityM = null,
    [property: JsonPropertyName("visM")] double? VisM = null,
    [property: JsonPropertyName("precipitation")] string? Precipitation = null,
    [property: JsonPropertyName("surface")] string? Surface = null,
    [property: JsonPropertyName("night")] bool? Night = null,
    [property: JsonPropertyName("factor")] double? Factor = null,
    IReadOnlyList<string>? Notes = null,
    [property: JsonPropertyName("difficultyFactor")] double? DifficultyFactor = null);

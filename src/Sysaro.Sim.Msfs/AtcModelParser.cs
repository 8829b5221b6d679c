using System.Text.RegularExpressions;

namespace Sysaro.Sim.Msfs;

/// <summary>Reads the ICAO type designator out of the simulator's ATC MODEL string.</summary>
public static class AtcModelParser
{
    /// <summary>A type designator: a letter, then one to three letters or digits.</summary>
    private static readonly Regex Designator = new("^[A-Z][A-Z0-9]{1,3}$", RegexOptions.Compiled);

    /// <summary>
    /// The designator in <c>ATCCOM.AC_MODEL_A20N.0.text</c>, <c>ATCCOM.AC_MODEL A320.0.text</c>,
    /// <c>$$:B738</c> or a plain <c>C172</c>; null when there is none.
    /// </summary>
    public static string? ParseIcao(string? atcModel)
    {
        if (string.IsNullOrWhiteSpace(atcModel))
        {
            return null;
        }

        var text = atcModel.Trim();
        var marker = text.IndexOf("AC_MODEL", StringComparison.OrdinalIgnoreCase);
        if (marker >= 0)
        {
            // Take what follows the marker, drop separator underscores and spaces, and cut at the
            // first dot. "ATCCOM.AC_MODEL_A20N.0.text" becomes "A20N".
            text = text[(marker + "AC_MODEL".Length)..].TrimStart('_', ' ');
            var dot = text.IndexOf('.');
            text = dot >= 0 ? text[..dot] : text;
        }
        else if (text.StartsWith("$$:", StringComparison.Ordinal))
        {
            text = text[3..];
        }

        text = text.Trim().ToUpperInvariant();
        // Anything other than 2–4 characters starting with a letter gives null.
        return Designator.IsMatch(text) ? text : null;
    }
}

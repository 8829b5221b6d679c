using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace Sysaro.App;

/// <summary>Sends telex messages over the Hoppie ACARS network.</summary>
public sealed class HoppieClient
{
    /// <summary>The network's connect address; <c>SYSARO_HOPPIE_BASE</c> overrides it.</summary>
    public static readonly string Base =
        Environment.GetEnvironmentVariable("SYSARO_HOPPIE_BASE") ?? "https://www.hoppie.nl/acars/system/connect.html";

    /// <summary>The longest text <see cref="Clean"/> lets through.</summary>
    public const int MaxLength = 220;

    /// <summary>
    /// One client is shared by every instance. A send that runs past 15 seconds fails rather than
    /// hanging the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Send times of messages let through, oldest first; only touched under the lock.
    /// </summary>
    private readonly Queue<DateTime> _sent = new();

    /// <summary>The text as it can be sent at all: upper case, umlauts and <c>ß</c> spelled out, other accents
    /// stripped, every character outside the network's set turned to a space, runs of spaces collapsed, and cut
    /// at <see cref="MaxLength"/>. Line breaks are kept.</summary>
    public static string Clean(string? text)
    {
        // Umlauts are spelled out before decomposing. Otherwise Ä would split into A and a mark,
        // and the E would be lost: "Müller" becomes "MUELLER", while "café" becomes "CAFE".
        string folded = (text ?? "").ToUpperInvariant()
            .Replace("Ä", "AE").Replace("Ö", "OE").Replace("Ü", "UE").Replace("ß", "SS")
            .Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in folded)
        {
            // Decomposition leaves accents as separate marks; dropping them keeps the base letter.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }
        // Tabs and carriage returns become spaces here, so "\r\n" turns into " \n" and the next
        // steps tidy it.
        string cleaned = Regex.Replace(sb.ToString(), @"[^A-Z0-9 .,:;'()/+\-?!=@#%&*\n]", " ");
        cleaned = Regex.Replace(cleaned, "[ \\t]+", " ");
        // Spaces around a line break go, and Trim also removes leading and trailing line breaks.
        cleaned = Regex.Replace(cleaned, " *\\n *", "\n").Trim();
        // The cut is made after cleaning, so the limit counts final characters, and it may fall
        // inside a word.
        return cleaned.Length <= MaxLength ? cleaned : cleaned[..MaxLength];
    }

    /// <summary>True for an identification a network could use: letters and digits, 2 to 7 long.</summary>
    public static bool IsCallsign(string? call) => call is not null && Regex.IsMatch(call, @"^[A-Z0-9]{2,7}$");

    /// <returns>Success, and the network's answer: "ok" means the network took the message, not that
    /// anyone read it.</returns>
    private static async Task<(bool Ok, string Response)> ConnectAsync(
        string logon, string from, string to, string type, string packet, CancellationToken cancellationToken)
    {
        try
        {
            var form = new Dictionary<string, string>
            {
                ["logon"] = logon,
                ["from"] = from,
                ["to"] = to,
                ["type"] = type,
                ["packet"] = packet,
            };
            using var body = new FormUrlEncodedContent(form);
            using HttpResponseMessage response = await Http.PostAsync(Base, body, cancellationToken);
            string text = (await response.Content.ReadAsStringAsync(cancellationToken)).Trim();
            // Success needs both a 2xx status and an answer beginning with "ok". Otherwise the
            // answer's text is handed back as the reason.
            return (response.IsSuccessStatusCode && text.StartsWith("ok", StringComparison.OrdinalIgnoreCase), text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    /// <returns>Success, and the network's answer to a ping.</returns>
    public Task<(bool Ok, string Response)> CheckAsync(string logon, string from, CancellationToken cancellationToken = default) =>
        ConnectAsync(logon, from, "SERVER", "ping", "", cancellationToken);

    public async Task<(bool Ok, string Message)> TelexAsync(
        string logon, string from, string to, string text, CancellationToken cancellationToken = default)
    {
        // A null recipient becomes empty and fails the callsign check. Upper-casing first lets a
        // lower-case callsign pass.
        string call = (to ?? "").Trim().ToUpperInvariant();
        string packet = Clean(text);
        // Input is checked before the rate limit, so a rejected message does not use up one of the
        // twelve slots.
        if (!IsCallsign(call))
        {
            return (false, "That is not a callsign (letters and digits, 2 to 7).");
        }
        if (packet.Length == 0)
        {
            return (false, "The message is empty.");
        }

        // At most twelve messages in any minute.
        lock (_sent)
        {
            DateTime now = DateTime.UtcNow;
            // Times more than a minute old no longer count.
            while (_sent.Count > 0 && now - _sent.Peek() > TimeSpan.FromMinutes(1))
            {
                _sent.Dequeue();
            }
            if (_sent.Count >= 12)
            {
                return (false, "That is too many messages in a minute. Please wait a little.");
            }
            // The slot is taken before sending, so a send that fails still counts toward the
            // twelve.
            _sent.Enqueue(now);
        }

        (bool ok, string response) = await ConnectAsync(logon, from, call, "telex", packet, cancellationToken);
        // On success the network's own answer is replaced by "Sent".
        return (ok, ok ? "Sent" : response);
    }
}

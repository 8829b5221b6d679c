/*
 * Keeps per-user settings as JSON under the roaming application data folder. Load reads the file
 * and falls back to defaults when it is missing, holds invalid JSON or holds a literal null. A
 * non-blank SYSARO_BASE_URL then overrides the base address, and both Load and SaveAsync normalize
 * it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sysaro.App;

/// <summary>What the application remembers between sessions on this machine.</summary>
public sealed class AppSettings
{
    public string BaseUrl { get; set; } = "https://flightdesk.example";
    public bool StartWithWindows { get; set; }

    /// <summary>Whether the overlay window is shown at all.</summary>
    public bool ShowSimOverlay { get; set; } = true;

    /// <summary>Where the overlay window was last left.</summary>
    public double OverlayX { get; set; }
    public double OverlayY { get; set; }

    /// <summary>The identification the text network signs telexes with.</summary>
    public string HoppieFrom { get; set; } = "SYSARO";
}

public static class AppSettingsStore
{
    /// <summary>Resolved on each use rather than in a field initializer.</summary>
    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SysaroApp",
            "settings.json");

    /// <summary>
    /// Web defaults write camelCase property names and match them case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static AppSettings Load()
    {
        AppSettings settings = ReadFileSettings();
        string? envBase = Environment.GetEnvironmentVariable("SYSARO_BASE_URL");
        if (!string.IsNullOrWhiteSpace(envBase))
        {
            settings.BaseUrl = envBase;
        }
        settings.BaseUrl = Normalize(settings.BaseUrl);
        return settings;
    }

    public static async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        settings.BaseUrl = Normalize(settings.BaseUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // File.Create truncates an existing file, so a shorter save leaves none of the old text
        // behind.
        await using FileStream stream = File.Create(SettingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
    }

    private static AppSettings ReadFileSettings()
    {
        if (!File.Exists(SettingsPath))
        {
            return new AppSettings();
        }
        try
        {
            using FileStream stream = File.OpenRead(SettingsPath);
            // A file holding only the JSON null deserializes to null, so this falls back to
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(stream, JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; an I/O failure while opening or reading still
            // propagates to the caller.
            return new AppSettings();
        }
    }

    public static string Normalize(string? baseUrl)
    {
        return string.IsNullOrWhiteSpace(baseUrl) ? "https://flightdesk.example" : baseUrl.Trim().TrimEnd('/');
    }
}

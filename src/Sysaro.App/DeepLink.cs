using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Sysaro.App;

/// <summary>
/// Owns the <c>sysaro://</c> link scheme for the installed application: registers it, turns a link into a page
/// of the shell, and hands a link from a second launch to the instance already running.
/// </summary>
public static class DeepLink
{
    private const string PipeName = "SysaroAirlinesDeepLink";

    /// <summary>A link target: letters, digits, underscore and dash, at most 40 — so it can never read <c>..</c>.</summary>
    private static readonly Regex Safe = new("^[A-Za-z0-9_\\-]{1,40}$", RegexOptions.Compiled);

    /// <summary>A code pair: two four-character codes joined by a dash.</summary>
    private static readonly Regex Pair = new("^[A-Za-z0-9]{4}-[A-Za-z0-9]{4}$", RegexOptions.Compiled);

    /// <summary>Where each bare link lands. Resolved here rather than by guessing a route from the name, because
    /// the names drift — <c>pilots</c> opens <c>/crew</c>.</summary>
    private static readonly Dictionary<string, string> Pages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["settings"] = "settings",
        ["book"] = "book",
        ["missions"] = "missions",
        ["tours"] = "tours",
        ["fleet"] = "fleet",
        ["maintenance"] = "maintenance",
        ["flight"] = "flight",
        ["pilots"] = "crew",
        ["desk"] = "desk",
        ["airline"] = "airline",
        ["achievements"] = "achievements",
        ["airports"] = "airports",
        ["live"] = "live",
        ["network"] = "network",
        ["training"] = "training",
        ["admin"] = "admin",
    };

    /// <summary>A deep link the shell could not act on yet; it navigates there once it can.</summary>
    public static string? Pending { get; set; }

    /// <summary>The page a <c>sysaro://</c> link asks the shell to open, as a relative address, or
    /// null when the link is not ours or is no page the client knows.</summary>
    public static string? RouteOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return null;
        }
        // Scheme only, compared whole.
        if (!uri.Scheme.Equals("sysaro", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Lower-cased because the switch cases below compare exactly; the page table already
        // ignores case.
        string host = uri.Host.ToLowerInvariant();
        string rest = uri.AbsolutePath.Trim('/');
        if (rest.Length == 0)
        {
            return Pages.TryGetValue(host, out string? name) ? name : null;
        }
        switch (host)
        {
            case "pilot" when Safe.IsMatch(rest):
                return $"crew/{rest}";
            case "debrief" when Safe.IsMatch(rest):
                return $"crewflight/{rest}";
            case "book" when Pair.IsMatch(rest):
                return $"book/{rest.ToUpperInvariant()}";
            default:
                return null;
        }
    }

    /// <summary>Registers the scheme for the current user, pointing at this executable.</summary>
    public static void Register()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is null || !OperatingSystem.IsWindows())
            {
                return;
            }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\sysaro")!;
            key.SetValue("", "URL:Sysaro Airlines");
            key.SetValue("URL Protocol", "");
            using (RegistryKey icon = key.CreateSubKey("DefaultIcon")!)
            {
                icon.SetValue("", $"\"{exe}\",0");
            }
            using RegistryKey command = key.CreateSubKey(@"shell\open\command")!;
            // The link is quoted so it arrives as one argument even if it holds spaces.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch
        {
            // Without access to the registry the application still runs; links just do not reach it.
        }
    }

    /// <summary>Listens for links handed over from a second launch and hands each to <paramref name="onMessage"/>.</summary>
    public static void Listen(Action<string> onMessage)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // One connection per pass: the pipe is recreated after each client, and only
                    // its first line is read.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    string? line = reader.ReadLine();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // Runs on this listener thread, not the UI thread; an exception from the
                        // handler is swallowed and delays the next connection by half a second.
                        onMessage(line);
                    }
                }
                catch
                {
                    // Pause so a pipe that keeps failing to open does not spin the thread.
                    Thread.Sleep(500);
                }
            }
        })
        {
            // Background so the endless loop never keeps the process alive on exit.
            IsBackground = true,
            Name = "deep link",
        };
        thread.Start();
    }

    /// <summary>Hands a link to the instance already running. False when none answers.</summary>
    public static bool Send(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 1.5 seconds for a running instance before giving up.
            client.Connect(1500);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(message);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

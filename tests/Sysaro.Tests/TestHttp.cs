using System.Net;
using System.Text;

namespace Sysaro.Tests;

/// <summary>Answers each request with the test's own function and keeps what was sent.</summary>
public sealed class TestHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// The request body is kept as a string at send time, so tests can inspect it after the call.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public HttpClient Client(string baseUrl = "http://sysaro.test") => new(this) { BaseAddress = new Uri(baseUrl) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // Requests may arrive from several tasks at once, and List is not thread-safe.
        lock (Sent)
        {
            Sent.Add((request, body));
        }

        return respond(request, body);
    }
}

/// <summary>Tests that change process-wide settings (environment variables, the settings file) run one at a time.</summary>
[Xunit.CollectionDefinition("Process environment", DisableParallelization = true)]
public class ProcessEnvironmentCollection;

/// <summary>
/// The module initializer runs before any test, so no test touches the user's real config folder or
/// reaches the Hoppie service.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>Settings, queues and flight logs go to a folder of the test run's own; Hoppie to this machine.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sysaro-config").FullName);
        Environment.SetEnvironmentVariable("SYSARO_HOPPIE_BASE", "http://127.0.0.1:9/acars/system/connect.html");
    }
}

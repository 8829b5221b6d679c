/*
 * Posts each message to a WebView2 control as JSON, serialized with web defaults.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;

namespace Sysaro.App.Bridge;

public sealed class WebViewBridgeTransport : IBridgeTransport
{
    /// <summary>
    /// Web defaults emit camelCase names, so AircraftTitle is sent as aircraftTitle.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly WebView2 _webView;

    public WebViewBridgeTransport(WebView2 webView)
    {
        _webView = webView;
    }

    public Task SendAsync(object message, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without an initialized CoreWebView2 nothing is posted, yet a completed task is still
        // returned.
        _webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, JsonOptions));
        return Task.CompletedTask;
    }
}

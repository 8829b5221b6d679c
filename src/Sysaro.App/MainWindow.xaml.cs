/*
 * Hosts the web pages in a WebView2 control. Once the window is loaded, it builds the bridge host
 * with a credential token store, an HttpClient rooted at the configured base address, and
 * callbacks for the overlay, fullscreen and closing. Page messages are handed to the host as they
 * arrive, and flight statuses update the overlay window. A link that arrives before the web view
 * exists is parked and becomes the first page. Closing waits until the flight reporter has been
 * disposed.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using Sysaro.App.Bridge;

namespace Sysaro.App;

/// <summary>The airline's pages in WebView2, joined to the program by the bridge.</summary>
public partial class MainWindow : Window
{
    private AppSettings _settings = new();
    private BridgeHost? _host;
    private OverlayWindow? _overlay;
    private WindowStyle _windowedStyle;
    private WindowState _windowedState;
    private bool _fullscreen;
    private bool _released;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Opens the page of a link handed over later; before the page is ready it waits in <see cref="DeepLink.Pending"/>.</summary>
    public void OpenLink(string link)
    {
        // CoreWebView2 stays null until EnsureCoreWebView2Async in OnLoaded has completed.
        if (WebView.CoreWebView2 is null)
        {
            DeepLink.Pending = link;
            return;
        }

        if (DeepLink.RouteOf(link) is { } route)
        {
            // A link without a route is ignored.
            WebView.CoreWebView2.Navigate(PageUrl(route));
            Activate();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _settings = AppSettingsStore.Load();
        // Must finish before CoreWebView2 is used below.
        await WebView.EnsureCoreWebView2Async();
        var http = new HttpClient { BaseAddress = new Uri(_settings.BaseUrl) };
        _host = new BridgeHost(new WebViewBridgeTransport(WebView), _settings, new CredentialTokenStore(), http, SetOverlay, ToggleFullscreen, Close);
        _host.FlightStatusChanged += (_, status) => _overlay?.ShowStatus(status);
        // Not awaited. DispatchAsync turns handler failures into error messages for the page, and
        // CancellationToken.None never cancels.
        WebView.CoreWebView2.WebMessageReceived += (_, message) => _ = _host.DispatchAsync(message.WebMessageAsJson, CancellationToken.None);

        // The parked link is used once and then cleared. With no link or no route, the base
        // address opens.
        var route = DeepLink.RouteOf(DeepLink.Pending);
        DeepLink.Pending = null;
        WebView.CoreWebView2.Navigate(PageUrl(route));
        SetOverlay(_settings.ShowSimOverlay);
    }

    /// <summary>The window stays until the reporter has let go of the flight, then closes.</summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        _overlay?.Close();
        // The first close is cancelled while the reporter is disposed. Then _released is set and
        // Close is queued again, and that second pass goes through.
        if (!_released && _host?.Reporter is { } reporter)
        {
            e.Cancel = true;
            await reporter.DisposeAsync();
            _released = true;
            // Close is queued on the dispatcher rather than called inside the Closing handler,
            // where WPF does not allow it.
            _ = Dispatcher.InvokeAsync(Close);
        }
    }

    private string PageUrl(string? route) => route is null ? _settings.BaseUrl : $"{_settings.BaseUrl}/{route}";

    private void SetOverlay(bool show)
    {
        if (show)
        {
            _overlay ??= new OverlayWindow(_settings);
            _overlay.Show();
        }
        else
        {
            _overlay?.Hide();
        }
    }

    /// <summary>A borderless maximized window, and back to how it was.</summary>
    private void ToggleFullscreen()
    {
        if (_fullscreen)
        {
            WindowStyle = _windowedStyle;
            WindowState = _windowedState;
        }
        else
        {
            _windowedStyle = WindowStyle;
            _windowedState = WindowState;
            WindowStyle = WindowStyle.None;
            // Passing through Normal makes the maximize apply again with the borderless style,
            // even if the window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }

        _fullscreen = !_fullscreen;
    }
}

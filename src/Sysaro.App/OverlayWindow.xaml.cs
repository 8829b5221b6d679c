using System.Windows;
using System.Windows.Input;

namespace Sysaro.App;

/// <summary>The small topmost window over the simulator: the latest flight status and, after a landing, its figures.</summary>
public partial class OverlayWindow : Window
{
    private readonly AppSettings _settings;

    public OverlayWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // The overlay reopens where it was last left.
        Left = settings.OverlayX;
        Top = settings.OverlayY;
    }

    public void ShowStatus(AppFlightStatus status)
    {
        StatusText.Text = status.Message;
        // Without touchdown figures the previous touchdown line stays as it was.
        if (status.Touchdown is { } touchdown)
        {
            TouchdownText.Text = $"Touchdown {touchdown.Fpm:0} fpm, {touchdown.G:0.00} G, head wind {touchdown.HeadwindKt:0} kt, cross wind {touchdown.CrosswindKt:0} kt";
            TouchdownText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>The pilot drags the overlay; where it is left is kept.</summary>
    private async void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns only when the button is released, so Left and Top are the final
        // position. The position is saved on every click, even without movement.
        DragMove();
        _settings.OverlayX = Left;
        _settings.OverlayY = Top;
        await AppSettingsStore.SaveAsync(_settings);
    }
}

using System.Windows;
using System.Windows.Media;
using EventLiveCaptions.App.ViewModels;
using EventLiveCaptions.App.Views;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using Forms = System.Windows.Forms;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Shows the caption output window, bound to the view model, full screen on a chosen monitor.
/// The view model comes through a factory because it is created after this service.
/// </summary>
public sealed class WpfOutputDisplayService : IOutputDisplayService
{
    private readonly Func<MainViewModel?> _viewModelFactory;
    private CaptionOutputWindow? _window;

    public WpfOutputDisplayService(Func<MainViewModel?> viewModelFactory)
    {
        _viewModelFactory = viewModelFactory;
    }

    public bool IsOutputOpen => _window is not null;

    public IReadOnlyList<MonitorInfo> GetMonitors()
        => Forms.Screen.AllScreens
            .Select((screen, index) => new MonitorInfo(
                screen.DeviceName,
                $"Display {index + 1}{(screen.Primary ? " (primary)" : string.Empty)} - {screen.Bounds.Width}x{screen.Bounds.Height}",
                screen.Bounds.Left,
                screen.Bounds.Top,
                screen.Bounds.Width,
                screen.Bounds.Height,
                screen.Primary))
            .ToArray();

    public void OpenOutput()
    {
        if (_window is not null)
        {
            _window.Activate();
            return;
        }

        _window = new CaptionOutputWindow { DataContext = _viewModelFactory() };
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    public void SendToMonitor(MonitorInfo monitor)
    {
        OpenOutput();
        var window = _window!;
        // Screen bounds are in pixels and window positions in device-independent units; once the
        // window sits on the monitor, maximising a borderless window covers all of it.
        var scale = VisualTreeHelper.GetDpi(window);
        window.WindowState = WindowState.Normal;
        window.Left = monitor.Left / scale.DpiScaleX;
        window.Top = monitor.Top / scale.DpiScaleY;
        window.Width = monitor.Width / scale.DpiScaleX;
        window.Height = monitor.Height / scale.DpiScaleY;
        window.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Rebinds the open window, so nothing drawn from the text before it was cleared stays on
    /// screen.
    /// </summary>
    public void Clear()
    {
        if (_window is null)
        {
            return;
        }

        _window.DataContext = null;
        _window.DataContext = _viewModelFactory();
    }
}

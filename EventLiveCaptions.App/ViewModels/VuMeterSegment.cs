using System.Windows.Media;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// One bar of the meter: lit up to the RMS level, dimmer up to the peak, faint above it.
/// </summary>
public sealed class VuMeterSegment : ObservableObject
{
    public const double UnlitOpacity = 0.15;

    private double _opacity = UnlitOpacity;

    public VuMeterSegment(double thresholdDb, Brush brush)
    {
        ThresholdDb = thresholdDb;
        Brush = brush;
    }

    public double ThresholdDb { get; }

    public Brush Brush { get; }

    public double Opacity
    {
        get => _opacity;
        set => SetProperty(ref _opacity, value);
    }
}

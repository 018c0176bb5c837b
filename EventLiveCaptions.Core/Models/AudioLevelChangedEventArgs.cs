/*
 * Carries a peak and an RMS audio level as read-only doubles, stored unscaled and unchecked.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class AudioLevelChangedEventArgs : EventArgs
{
    public AudioLevelChangedEventArgs(double peak, double rms)
    {
        Peak = peak;
        Rms = rms;
    }

    public double Peak { get; }
    public double Rms { get; }
}

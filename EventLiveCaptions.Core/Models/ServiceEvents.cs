/*
 * Event argument classes for the services: a status message with an error flag, and transcribed
 * text with final and draft flags plus an optional latency.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class ProviderStatusChangedEventArgs : EventArgs
{
    public ProviderStatusChangedEventArgs(string status, bool isError = false)
    {
        Status = status;
        IsError = isError;
    }

    public string Status { get; }

    public bool IsError { get; }
}

public sealed class TranscriptionTextEventArgs : EventArgs
{
    public TranscriptionTextEventArgs(string text, bool isFinal, double? latencyMilliseconds = null, bool isDraft = false)
    {
        Text = text;
        IsFinal = isFinal;
        LatencyMilliseconds = latencyMilliseconds;
        IsDraft = isDraft;
    }

    public string Text { get; }

    public bool IsFinal { get; }

    /// <summary>
    /// Null when the provider supplied no latency measurement.
    /// </summary>
    public double? LatencyMilliseconds { get; }

    public bool IsDraft { get; }
}

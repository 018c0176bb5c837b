/*
 * Declares a speech-to-text engine: initialize with a model and its path, start, push audio, then
 * stop, while interim text, final text and status changes arrive through events.
 */
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Interfaces;

public interface ITranscriptionProvider
{
    event EventHandler<TranscriptionTextEventArgs>? InterimTextReceived;

    event EventHandler<TranscriptionTextEventArgs>? FinalTextReceived;

    event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    string Name { get; }

    bool IsRunning { get; }

    Task InitializeAsync(
        LocalModelInfo model,
        string modelPath,
        TranscriptionProviderOptions? options = null,
        CancellationToken cancellationToken = default);

    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same argument type that IAudioCaptureService raises, so captured buffers can be
    /// forwarded unchanged.
    /// </summary>
    Task PushAudioAsync(AudioBufferAvailableEventArgs audio, CancellationToken cancellationToken = default);

    Task StopAsync();
}

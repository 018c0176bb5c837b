/*
 * Simulates a transcription provider by repeating a fixed set of sample captions on a background
 * loop while ignoring audio. StartAsync creates a linked cancellation source and a task that
 * raises an interim event, waits 700 ms, then raises the final event for the same line and waits 2
 * seconds. StopAsync cancels that source, awaits the task and resets the shared state. IsRunning,
 * the source and the task are set together on start and cleared together on stop.
 */
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Transcription.Providers;

public sealed class MockTranscriptionProvider : ITranscriptionProvider
{
    private static readonly string[] SampleLines =
    [
        "Welcome to the Event Live Captions system.",
        "This mock line proves the operator preview and output display are connected.",
        "Profanity filtering and ELC whitelist casing run before captions hit the screen.",
        "Local Whisper model selection and download are available in the model panel.",
        "Clear Screen saves the current session and keeps captioning active."
    ];

    private CancellationTokenSource? _runCancellation;
    private Task? _runTask;

    public event EventHandler<TranscriptionTextEventArgs>? InterimTextReceived;
    public event EventHandler<TranscriptionTextEventArgs>? FinalTextReceived;
    public event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    public string Name => "Mock";

    public bool IsRunning { get; private set; }

    public Task InitializeAsync(LocalModelInfo model, string modelPath, TranscriptionProviderOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Only the path is reported; the model argument and the options are not read.
        var modelText = string.IsNullOrWhiteSpace(modelPath) ? "No local speech model selected." : $"Selected local model path: {modelPath}";
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Mock transcription ready. {modelText}"));
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A loop already ended by the caller's token is stopped first, so the restart goes ahead;
        // with the loop ended, the stop completes at once and waiting on it cannot block.
        if (IsRunning && _runTask is { IsCanceled: true })
        {
            StopAsync().GetAwaiter().GetResult();
        }

        if (IsRunning)
        {
            return Task.CompletedTask;
        }

        // Linking lets either the caller's token or StopAsync's Cancel end the loop.
        _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _runCancellation.Token;
        IsRunning = true;
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Mock captions active."));

        // If the token is already cancelled here, the task ends as cancelled without running the
        // loop.
        _runTask = Task.Run(async () =>
        {
            var index = 0;
            while (!token.IsCancellationRequested)
            {
                // The modulo wraps the index, so with five lines an index of 5 shows the first
                // line again.
                var line = SampleLines[index % SampleLines.Length];
                InterimTextReceived?.Invoke(this, new TranscriptionTextEventArgs(line, false, 0));
                // Cancellation during either delay throws OperationCanceledException, which ends
                // the loop; a cancel here means that line's final event is never raised.
                await Task.Delay(TimeSpan.FromMilliseconds(700), token);
                FinalTextReceived?.Invoke(this, new TranscriptionTextEventArgs(line, true, 0));
                index++;
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
        }, token);

        return Task.CompletedTask;
    }

    public Task PushAudioAsync(AudioBufferAvailableEventArgs audio, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!IsRunning)
        {
            return;
        }

        _runCancellation?.Cancel();
        try
        {
            if (_runTask is not null)
            {
                // Awaiting rethrows any exception from the loop, including one thrown by an event
                // handler; cancellation is swallowed below.
                await _runTask;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs even when the await rethrows, so the provider can still be restarted
            // afterwards.
            _runCancellation?.Dispose();
            _runCancellation = null;
            _runTask = null;
            IsRunning = false;
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Mock captions stopped."));
        }
    }
}

/*
 * Implements a translation provider that never alters text: initialization only checks that the
 * model path exists on disk, and every translation call returns the input caption unchanged while
 * raising StatusChanged with the error flag set.
 */
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Translation.Providers;

public sealed class LocalOnlyTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// Set only by InitializeAsync and false until it runs, so translating before initialization
    /// takes the not-configured branch.
    /// </summary>
    private bool _isReady;

    public event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    public string Name => "Local";

    public Task InitializeAsync(
        LocalModelInfo model,
        string modelPath,
        CancellationToken cancellationToken = default)
    {
        // A blank path is rejected without touching the file system, and either a file or a
        // directory counts; the model argument is never read.
        _isReady = !string.IsNullOrWhiteSpace(modelPath) &&
                   (File.Exists(modelPath) || Directory.Exists(modelPath));

        var message = _isReady
            ? "Local translation model selected. Runtime integration is pending."
            : "Local translation requires a local model/runtime selection.";

        // The error flag is the inverse of readiness, so a missing path reports an error.
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs(message, !_isReady));
        return Task.CompletedTask;
    }

    public Task<string> TranslateAsync(
        string text,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        // Both branches return the original text, and only the status message differs.
        if (!_isReady)
        {
            StatusChanged?.Invoke(
                this,
                new ProviderStatusChangedEventArgs(
                    "Translation skipped: no local translation runtime is configured.",
                    isError: true));

            return Task.FromResult(text);
        }

        StatusChanged?.Invoke(
            this,
            new ProviderStatusChangedEventArgs(
                "Translation runtime is pending; original caption preserved.",
                isError: true));

        return Task.FromResult(text);
    }
}

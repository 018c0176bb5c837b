/*
 * Declares a translation engine set up from a local model and its path. It translates text from a
 * source language to a target language, and callers must handle a null result.
 */
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Interfaces;

public interface ITranslationProvider
{
    event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    string Name { get; }

    Task InitializeAsync(LocalModelInfo model, string modelPath, CancellationToken cancellationToken = default);

    Task<string?> TranslateAsync(
        string text,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken = default);
}

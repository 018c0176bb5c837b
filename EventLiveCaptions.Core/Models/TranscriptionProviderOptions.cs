namespace EventLiveCaptions.Core.Models;

/// <summary>
/// RealtimeModel drives live captions; EnableFinalPolish also loads the primary model for the
/// history polish pass.
/// </summary>
public sealed record TranscriptionProviderOptions(
    bool TranslateToEnglish,
    string? InputLanguage,
    LocalModelInfo? RealtimeModel,
    string? RealtimeModelPath,
    bool EnableFinalPolish,
    string? InitialPrompt);

namespace EventLiveCaptions.Core.Models;

/// <summary>
/// Path is null when nothing was written; Message is shown to the operator either way.
/// </summary>
public sealed record TranscriptSaveResult(
    bool Success,
    string? Path,
    string Message);

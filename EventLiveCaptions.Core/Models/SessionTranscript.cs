namespace EventLiveCaptions.Core.Models;

/// <summary>
/// A copy of the session's lines taken at SavedAt; later session changes do not reach it.
/// </summary>
public sealed record SessionTranscript(
    DateTimeOffset StartedAt,
    DateTimeOffset SavedAt,
    IReadOnlyList<CaptionLine> Lines)
{
    public bool IsEmpty => Lines.Count == 0;
}

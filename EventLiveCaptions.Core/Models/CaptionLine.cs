/*
 * Immutable caption entry holding original and displayed text, languages and finality.
 */
namespace EventLiveCaptions.Core.Models;

public sealed record CaptionLine(
    DateTimeOffset Timestamp,
    string OriginalText,
    string DisplayText,
    bool IsFinal,
    string SourceLanguage,
    string TargetLanguage);

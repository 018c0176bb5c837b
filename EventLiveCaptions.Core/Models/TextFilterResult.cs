namespace EventLiveCaptions.Core.Models;

/// <summary>
/// WasChanged is true when filtering or casing changed the text in any way.
/// </summary>
public sealed record TextFilterResult(
    string Text,
    bool WasChanged);

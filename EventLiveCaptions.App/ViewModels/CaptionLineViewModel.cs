using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// One history row; Line is the session's own record, so a polished final can find and replace it.
/// </summary>
public sealed record CaptionLineViewModel(CaptionLine Line)
{
    public string Text => Line.DisplayText;
}

/// <summary>
/// A draft final waiting for its polished replacement; Revision orders drafts as they arrived.
/// </summary>
public sealed record PendingDraftCaption(
    CaptionLineViewModel Item,
    int Revision);

/*
 * Event data that pairs the newest caption line with the session list, stored as passed without
 * copying.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class CaptionSessionChangedEventArgs(
    CaptionLine latestLine,
    IReadOnlyList<CaptionLine> currentSession) : EventArgs
{
    public CaptionLine LatestLine { get; } = latestLine;
    public IReadOnlyList<CaptionLine> CurrentSession { get; } = currentSession;
}

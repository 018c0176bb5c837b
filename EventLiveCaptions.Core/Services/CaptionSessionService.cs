/*
 * Keeps the current caption session as an in-memory list. SessionChanged is raised after every
 * add, replace or clear, carrying the affected line (null on clear) and a read-only view of the
 * list. Snapshot copies the lines into a transcript that spans from the session start to the
 * moment of the call.
 */
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Services;

public sealed class CaptionSessionService : ICaptionSessionService
{
    private readonly List<CaptionLine> _currentSession = new();

    public event EventHandler<CaptionSessionChangedEventArgs>? SessionChanged;
    /// <summary>
    /// AsReadOnly wraps the live list, so this view shows later changes; Snapshot uses ToArray to
    /// get a fixed copy.
    /// </summary>
    public IReadOnlyList<CaptionLine> CurrentSession => _currentSession.AsReadOnly();
    public DateTimeOffset SessionStartedAt { get; private set; } = DateTimeOffset.Now;

    public void AddCaption(CaptionLine line)
    {
        _currentSession.Add(line);
        SessionChanged?.Invoke(this, new CaptionSessionChangedEventArgs(line, CurrentSession));
    }

    public void ReplaceCaption(CaptionLine oldLine, CaptionLine newLine)
    {
        // IndexOf uses CaptionLine's equality; when oldLine is absent, newLine is appended through
        // AddCaption, which still raises one event.
        var index = _currentSession.IndexOf(oldLine);
        if (index < 0)
        {
            AddCaption(newLine);
        }
        else
        {
            _currentSession[index] = newLine;
            SessionChanged?.Invoke(this, new CaptionSessionChangedEventArgs(newLine, CurrentSession));
        }
    }

    public SessionTranscript Snapshot()
    {
        return new SessionTranscript(
            SessionStartedAt,
            DateTimeOffset.Now,
            _currentSession.ToArray());
    }

    public void ClearSession()
    {
        _currentSession.Clear();
        // Resetting the start time makes the next Snapshot cover only captions added after this
        // clear.
        SessionStartedAt = DateTimeOffset.Now;
        SessionChanged?.Invoke(this, new CaptionSessionChangedEventArgs(null, CurrentSession));
    }
}

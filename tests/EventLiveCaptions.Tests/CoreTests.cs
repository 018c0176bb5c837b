/*
 * Tests caption text filtering and the caption session buffer through their public calls. The
 * filter tests pass short phrases and AppSettings to one shared TextFilterService. They compare
 * the output text and, in two tests, the result's boolean field. The session test calls add,
 * replace, snapshot and clear in order and inspects each change event raised.
 */
using EventLiveCaptions.Core.Models;
using EventLiveCaptions.Core.Services;

namespace EventLiveCaptions.Tests;

public sealed class TextFilterServiceTests
{
    private readonly TextFilterService _filter = new();

    [Fact]
    public void WhitelistCasingIsRestored()
    {
        // With "ELC" whitelisted, the lowercase "elc" comes back in the whitelist's casing, and
        // the result's flag is true. The next assert shows the same for a term at the end of the
        // text.
        var result = _filter.Apply("the elc team", new AppSettings { WhitelistTerms = ["ELC"] });

        Assert.Equal(new TextFilterResult("the ELC team", true), result);
        Assert.Equal("welcome to ELC", _filter.Apply("welcome to elc", new AppSettings { WhitelistTerms = ["ELC"] }).Text);
    }

    [Theory]
    [InlineData(ProfanityReplacementMode.Asterisks, "oh ****, that's it")]
    [InlineData(ProfanityReplacementMode.RemoveWord, "oh, that's it")]
    [InlineData(ProfanityReplacementMode.CustomText, "oh [filtered], that's it")]
    public void BlockedWordsAreReplacedAsTheModeSays(ProfanityReplacementMode mode, string expected)
    {
        var settings = new AppSettings { ProfanityFilterEnabled = true, ProfanityReplacementMode = mode };

        // Only the blocked word changes: with RemoveWord the space before it goes too, so "oh
        // damn," becomes "oh,".
        Assert.Equal(expected, _filter.Apply("oh damn, that's it", settings).Text);
    }

    [Fact]
    public void MaskingIsTheDefaultAndWordsInsideOtherWordsAreKept()
    {
        // Masking is the mode when none is set. "class" and "pass" are kept, so matching is by
        // whole word, and the flag comes back false for this text.
        var result = _filter.Apply("the class will not pass", new AppSettings { ProfanityFilterEnabled = true });

        Assert.Equal(new TextFilterResult("the class will not pass", false), result);
        Assert.Equal("what the ****", _filter.Apply("what the hell", new AppSettings { ProfanityFilterEnabled = true }).Text);
    }

    [Fact]
    public void AWhitelistedTermIsNotMasked()
    {
        var settings = new AppSettings { ProfanityFilterEnabled = true, WhitelistTerms = ["Hell's Kitchen"] };

        // The whitelisted phrase takes its stored casing and is not masked, while the standalone
        // "hell" after it still is.
        Assert.Equal("Hell's Kitchen was ****", _filter.Apply("hell's kitchen was hell", settings).Text);
    }

    [Fact]
    public void WithTheFilterOffOnlyCasingChanges()
    {
        var settings = new AppSettings { ProfanityFilterEnabled = false, WhitelistTerms = ["ELC"] };

        // With the filter off, the blocked word and the double space stay as they were; only the
        // whitelist casing is applied.
        Assert.Equal("damn  ELC", _filter.Apply("damn  elc", settings).Text);
    }
}

public sealed class CaptionSessionServiceTests
{
    /// <summary>
    /// A final line whose raw and display text are the same string.
    /// </summary>
    private static CaptionLine Line(string text) => new(DateTimeOffset.Now, text, text, true, "en", "en");

    [Fact]
    public void AddReplaceSnapshotAndClear()
    {
        var session = new CaptionSessionService();
        var changes = new List<CaptionSessionChangedEventArgs>();
        session.SessionChanged += (_, args) => changes.Add(args);
        var first = Line("first draft");
        var second = Line("second");
        var polished = Line("First, polished.");

        session.AddCaption(first);
        session.AddCaption(second);
        session.ReplaceCaption(first, polished);
        // Replacing a line that was never added still puts its replacement in the session, as the
        // snapshot's third entry shows.
        session.ReplaceCaption(Line("never added"), Line("third"));
        var snapshot = session.Snapshot();
        session.ClearSession();

        Assert.Equal(["First, polished.", "second", "third"], snapshot.Lines.Select(line => line.DisplayText));
        // Index 2 is the event from the first ReplaceCaption, after the two adds.
        Assert.Same(polished, changes[2].LatestLine);
        Assert.Empty(session.CurrentSession);
        // The clear raises a last event with no latest line.
        Assert.Null(changes[^1].LatestLine);
        Assert.True(session.Snapshot().IsEmpty);
        // Clearing restarts the session start time at or after the snapshot's start.
        Assert.True(session.SessionStartedAt >= snapshot.StartedAt);
    }
}

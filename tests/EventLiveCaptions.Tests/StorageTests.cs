/*
 * Tests JSON settings persistence and transcript file writing in a temporary folder. Settings
 * tests load from a missing, saved, malformed and partly null file. They check the defaults, the
 * generated room agent identifiers and the folders that loading fills in. Transcript tests append
 * lines to a daily full transcript, save session snapshots to timestamped files, and refuse an
 * empty session. They use one fixed timestamp so that paths and time stamps compare exactly.
 */
using EventLiveCaptions.Core.Models;
using EventLiveCaptions.Storage.Settings;
using EventLiveCaptions.Storage.Transcripts;

namespace EventLiveCaptions.Tests;

public sealed class JsonSettingsServiceTests : IDisposable
{
    private readonly TestFolder _folder = new();

    private string SettingsPath => _folder.Combine("settings.json");

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task MissingFileGivesDefaultsWithRoomAgentIdsAndFolders()
    {
        // Loading with no file returns defaults and creates folders, but writes no settings file.
        var settings = await new JsonSettingsService(SettingsPath).LoadAsync();

        // The id and the access token are each generated with 48 characters and differ from each
        // other.
        Assert.Equal(48, settings.RoomAgentId!.Length);
        Assert.Equal(48, settings.RoomAgentAccessToken!.Length);
        Assert.NotEqual(settings.RoomAgentId, settings.RoomAgentAccessToken);
        Assert.True(Directory.Exists(settings.TranscriptRootFolder));
        // The model root gets a SpeechToText and a Translation subfolder.
        Assert.True(Directory.Exists(Path.Combine(settings.ModelRootFolder!, "SpeechToText")));
        Assert.True(Directory.Exists(Path.Combine(settings.ModelRootFolder!, "Translation")));
        Assert.False(File.Exists(SettingsPath));
    }

    [Fact]
    public async Task SaveThenLoadReturnsWhatWasSaved()
    {
        var service = new JsonSettingsService(SettingsPath);
        var settings = await service.LoadAsync();
        settings.TranscriptRootFolder = _folder.Combine("transcripts");
        settings.ModelRootFolder = _folder.Combine("models");
        settings.ProfanityReplacementMode = ProfanityReplacementMode.CustomText;
        settings.WhitelistTerms = ["ELC"];
        settings.RoomAgentPort = 9100;
        settings.CaptionLayout.DisplayMode = CaptionDisplayMode.FinalExpanded;
        // Saving also creates the kind subfolders under the new model root, as checked below.
        await service.SaveAsync(settings);

        var loaded = await service.LoadAsync();

        Assert.Equal(settings.TranscriptRootFolder, loaded.TranscriptRootFolder);
        Assert.Equal(ProfanityReplacementMode.CustomText, loaded.ProfanityReplacementMode);
        Assert.Equal(["ELC"], loaded.WhitelistTerms);
        Assert.Equal(9100, loaded.RoomAgentPort);
        Assert.Equal(CaptionDisplayMode.FinalExpanded, loaded.CaptionLayout.DisplayMode);
        Assert.Equal(settings.RoomAgentAccessToken, loaded.RoomAgentAccessToken);
        Assert.True(Directory.Exists(_folder.Combine("models", "SpeechToText")));

        // A transcript folder that cannot be created now does not discard the stored settings.
        settings.TranscriptRootFolder = Path.Combine(SettingsPath, "transcripts");
        await service.SaveAsync(settings);
        // The save still stored the whitelist despite the folder failure.
        Assert.Equal(["ELC"], (await service.LoadAsync()).WhitelistTerms);
    }

    [Fact]
    public async Task BrokenFileIsSetAsideAndDefaultsReturn()
    {
        await File.WriteAllTextAsync(SettingsPath, "{ not json");

        var settings = await new JsonSettingsService(SettingsPath).LoadAsync();

        // The broken file is moved aside under a "settings.json.bad-" name with its content
        // intact, and defaults are returned.
        Assert.False(File.Exists(SettingsPath));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(_folder.Path, "settings.json.bad-*"))));
        Assert.Equal(new AppSettings().ProfanityList, settings.ProfanityList);
    }

    [Fact]
    public async Task ExplicitNullsAndOutOfRangePortAreRestored()
    {
        // Each null, the blank folder and the out-of-range numbers fall back: port 80 becomes
        // 8765, a grace of 0 days becomes 7, and the null token is regenerated.
        await File.WriteAllTextAsync(SettingsPath, """
            {"Branding":null,"CaptionLayout":null,"ProfanityList":null,"WhitelistTerms":null,"KnownRoomAgents":null,
             "TranscriptRootFolder":"  ","RoomAgentPort":80,"LicenseOfflineGraceDays":0,"RoomAgentAccessToken":null}
            """);

        var settings = await new JsonSettingsService(SettingsPath).LoadAsync();

        // A null CaptionLayout is replaced by a layout with font size 54.
        Assert.Equal(54, settings.CaptionLayout.FontSize);
        Assert.Contains("damn", settings.ProfanityList);
        Assert.Empty(settings.WhitelistTerms);
        Assert.Empty(settings.KnownRoomAgents);
        Assert.Equal(new AppSettings().TranscriptRootFolder, settings.TranscriptRootFolder);
        Assert.Equal(8765, settings.RoomAgentPort);
        Assert.Equal(7, settings.LicenseOfflineGraceDays);
        Assert.False(string.IsNullOrWhiteSpace(settings.RoomAgentAccessToken));
    }
}

public sealed class TranscriptStorageServiceTests : IDisposable
{
    private static readonly DateTimeOffset At = new(2026, 12, 14, 14, 5, 30, TimeSpan.Zero);
    private readonly TestFolder _folder = new();
    private readonly TranscriptStorageService _storage = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task AppendWritesTheDayHeaderOnceAndTheChosenText()
    {
        // Raw and display text differ, so each append shows which of them was written.
        var line = new CaptionLine(At, "damn it", "**** it", true, "en", "en");

        // With saveFilteredText true the display text is written; with false, the raw text.
        var first = await _storage.AppendFullTranscriptAsync(_folder.Path, line, saveFilteredText: true);
        await _storage.AppendFullTranscriptAsync(_folder.Path, line with { Timestamp = At.AddSeconds(1) }, saveFilteredText: false);

        Assert.True(first.Success);
        Assert.Equal(_folder.Combine("2026.12.14 - Captions", "2026.12.14 - Full Transcript.txt"), first.Path);
        var lines = await File.ReadAllLinesAsync(first.Path!);
        // A product line, a date line and a blank line appear once at the top. Each caption then
        // follows as its time in brackets plus text.
        Assert.Equal(
            ["Event Live Captions - Full Transcript", "Date: 2026.12.14", "", "[14:05:30] **** it", "[14:05:31] damn it"],
            lines);
    }

    [Fact]
    public async Task SavingASessionWritesItsLinesAndASecondSaveGetsAnotherFile()
    {
        // The session starts five minutes before its one line, and the header shows that start
        // time.
        var session = new SessionTranscript(At.AddMinutes(-5), At, [new CaptionLine(At, "hello", "Hello.", true, "en", "en")]);

        var first = await _storage.SaveSessionAsync(_folder.Path, session);
        var second = await _storage.SaveSessionAsync(_folder.Path, session);

        Assert.True(first.Success);
        // The first save names the file to the minute. The second, whose minute name is taken,
        // adds the seconds.
        Assert.Equal(_folder.Combine("2026.12.14 - Captions", "2026.12.14-14.05.txt"), first.Path);
        Assert.Equal(_folder.Combine("2026.12.14 - Captions", "2026.12.14-14.05.30.txt"), second.Path);
        var text = await File.ReadAllTextAsync(first.Path!);
        Assert.Contains("Session started: 2026.12.14 14:00:30", text);
        Assert.Contains("[14:05:30] Hello.", text);
        // Saving a session also creates the day's full transcript at the path
        // GetFullTranscriptPath gives.
        Assert.True(File.Exists(_storage.GetFullTranscriptPath(_folder.Path, At)));
    }

    [Fact]
    public async Task AnEmptySessionIsRefused()
    {
        var result = await _storage.SaveSessionAsync(_folder.Path, new SessionTranscript(At, At, []));

        Assert.False(result.Success);
        Assert.Null(result.Path);
        Assert.Equal("Session buffer is empty.", result.Message);
        // A refused session creates no day folder.
        Assert.Empty(Directory.GetDirectories(_folder.Path));
    }
}

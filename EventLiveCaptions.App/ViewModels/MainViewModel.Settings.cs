/*
 * Moves values between the stored AppSettings object `_settings` and the view model's bindable
 * properties, and imports portable settings and branding JSON files. ApplySettingsToView copies
 * stored values into the properties with `_isApplyingSettings` raised, so setters skip their side
 * effects. PersistViewToSettings writes the properties back, trimming text and filling in
 * defaults, and keeps stored values where the view is blank or has no selection.
 * ApplySettingsFileAsync replaces `_settings` with a file's contents but keeps this machine's
 * identity and licence fields, then refreshes the view and saves. The static text helpers
 * (SplitLines, CleanSingleLine, MatchOption) are used in both directions and by the property
 * setters.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Core.Models;
using Microsoft.Win32;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// Settings in and out of the view, portable settings and branding files, and the small text
/// helpers the property setters use.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Indented output keeps exported files readable and hand-editable, and the same options are
    /// used for reading and writing.
    /// </summary>
    private static readonly JsonSerializerOptions PortableJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// ELC-XXXX-XXXX-XXXX-XXXX; unanchored, so a key can be found inside pasted text.
    /// </summary>
    private static readonly Regex LicenseKeyPattern = new(@"\bELC(-[A-Z0-9]{4}){4}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// On the dispatcher's thread the action runs at once. From any other thread it is queued with
    /// BeginInvoke, so the caller does not wait for it.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Option-type values go through MatchOption, so a stored value the lists no longer offer falls
    /// back to a default instead of leaving a selector blank.
    /// </summary>
    private void ApplySettingsToView()
    {
        // The guard keeps setters from preloading models, applying brand presets or resetting
        // the CUDA prompt while stored values are loaded.
        _isApplyingSettings = true;
        try
        {
            var layout = _settings.CaptionLayout;
            // Branding goes first. ApplyBrandingToView restores the flag to the true it finds
            // here, so the outer guard stays up.
            ApplyBrandingToView(_settings.Branding ?? new BrandingSettings());
            TranscriptRootFolder = _settings.TranscriptRootFolder ?? string.Empty;
            // MatchOption returns the list's own spelling. For example, a stored " local whisper "
            // becomes the listed "Local Whisper" if that is an option, and any unlisted value
            // becomes "Local Whisper".
            SelectedTranscriptionProvider = MatchOption(TranscriptionProviders, _settings.SelectedTranscriptionProvider, "Local Whisper");
            SourceLanguage = MatchOption(LanguageOptions, _settings.SourceLanguage, "Auto");
            TargetLanguage = MatchOption(LanguageOptions, _settings.TargetLanguage, "English");
            WhisperTranslateToEnglish = _settings.WhisperTranslateToEnglish;
            TranslationEnabled = _settings.TranslationEnabled;
            LanguageSettingsLocked = _settings.LanguageSettingsLocked;
            ShowTestLiveText = layout.ShowTestLiveText;
            ShowTestHistoryText = layout.ShowTestHistoryText;
            QrPanelEnabled = layout.QrPanelEnabled;
            // Any enum value outside DisplayModes, such as a number with no named member, falls
            // back to FinalExpanded.
            DisplayMode = DisplayModes.Contains(layout.DisplayMode) ? layout.DisplayMode : CaptionDisplayMode.FinalExpanded;
            OutputFontSize = layout.FontSize;
            CaptionAlignment = MatchOption(CaptionAlignments, layout.Alignment, "Center");
            VisibleLineCount = layout.VisibleLineCount;
            SelectedOutputLayout = layout.OutputLayout;
            HistoryLineCount = layout.HistoryLineCount;
            HistoryFontSize = layout.HistoryFontSize;
            LivePanelPercent = layout.LivePanelPercent;
            ShowLiveCaptionsOnOutput = layout.ShowLiveCaptions;
            HistoryFlowMode = layout.HistoryFlowMode;
            OutputBackgroundColor = layout.OutputBackgroundColor;
            LiveTextColor = layout.LiveTextColor;
            HistoryTextColor = layout.HistoryTextColor;
            DividerColor = layout.DividerColor;
            StreamTextColor = layout.StreamTextColor;
            LiveBackgroundColor = layout.LiveBackgroundColor;
            HistoryBackgroundColor = layout.HistoryBackgroundColor;
            TestLiveText = layout.TestLiveText;
            TestHistoryText = layout.TestHistoryText;
            QrPanelSide = layout.QrPanelSide;
            QrPanelWidthPercent = layout.QrPanelWidthPercent;
            QrCodeImagePath = layout.QrCodeImagePath;
            QrCodeLink = layout.QrCodeLink;
            QrInstructions = layout.QrInstructions;
            QrContentVerticalPercent = layout.QrContentVerticalPercent;
            AudioMeterGainDb = _settings.AudioMeterGainDb;
            LeftPanelCollapsed = _settings.LeftPanelCollapsed;
            RightPanelCollapsed = _settings.RightPanelCollapsed;
            MenusLockedWhenCollapsed = _settings.MenusLockedWhenCollapsed;
            ProfanityFilterEnabled = _settings.ProfanityFilterEnabled;
            // Only RemoveWord has its own label; Asterisks and CustomText both show "Show
            // asterisks". PersistViewToSettings accounts for this when mapping back.
            SelectedProfanityReplacement = _settings.ProfanityReplacementMode == ProfanityReplacementMode.RemoveWord
                ? "Remove word completely"
                : "Show asterisks";
            // Each list entry goes on its own line. On persist, SplitLines turns the text back
            // into a list, trimming each line and dropping blank ones.
            ProfanityListText = string.Join(Environment.NewLine, _settings.ProfanityList);
            WhitelistText = string.Join(Environment.NewLine, _settings.WhitelistTerms);
            CheckForUpdatesOnStartup = _settings.CheckForUpdatesOnStartup;
            PromptForCudaRuntimeOnNvidiaGpu = _settings.PromptForCudaRuntimeOnNvidiaGpu;
            AutoDownloadCudaRuntimeOnNvidiaGpu = _settings.AutoDownloadCudaRuntimeOnNvidiaGpu;
            // A blank stored feed URL shows the built-in default, so the box is never empty after
            // loading.
            UpdateFeedUrl = string.IsNullOrWhiteSpace(_settings.UpdateFeedUrl) ? AppSettings.DefaultUpdateFeedUrl : _settings.UpdateFeedUrl;
            RoomAgentEnabled = _settings.RoomAgentEnabled;
            RoomAgentBindAddress = string.IsNullOrWhiteSpace(_settings.RoomAgentBindAddress) ? "0.0.0.0" : _settings.RoomAgentBindAddress;
            RoomAgentPort = _settings.RoomAgentPort;
            // Sets the backing field directly, with no property setter. Persist writes it back
            // only when it is non-blank.
            _roomAgentId = _settings.RoomAgentId ?? string.Empty;
            RoomAgentAccessToken = _settings.RoomAgentAccessToken ?? string.Empty;
            // A blank room name falls back to the computer's name.
            RoomAgentRoomName = string.IsNullOrWhiteSpace(_settings.RoomAgentRoomName) ? Environment.MachineName : _settings.RoomAgentRoomName;
            RoomAgentVenueName = _settings.RoomAgentVenueName ?? string.Empty;
            RoomAgentAreaName = _settings.RoomAgentAreaName ?? string.Empty;
            // Cleared first so that applying settings again, for example after an import, does not
            // duplicate rooms.
            ControlRooms.Clear();
            foreach (var room in _settings.KnownRoomAgents)
            {
                ControlRooms.Add(ControlRoomViewModel.FromSettings(room));
            }

            // The URL is normalized on both load and persist, so the view and the stored value use
            // the same form.
            LicenseServerUrl = NormalizeLicenseServerUrl(_settings.LicenseServerUrl);
            LicenseKey = _settings.LicenseKey ?? string.Empty;
            // The status refreshes run after every input above is set, so they read the loaded
            // values rather than the previous ones.
            UpdateLicenseStatusFromSettings();
            UpdateLanguageStatus();
            RefreshVisibleOutputText();
        }
        finally
        {
            // Runs even if a setter throws. Without it, the flag would stay up and later user
            // edits would be treated as loading.
            _isApplyingSettings = false;
        }
    }

    /// <summary>
    /// Restores the previous flag value instead of clearing it, so a call from ApplySettingsToView
    /// does not end the outer guard early. Called alone, it suppresses setter side effects only
    /// while branding is copied.
    /// </summary>
    private void ApplyBrandingToView(BrandingSettings branding)
    {
        var wasApplying = _isApplyingSettings;
        _isApplyingSettings = true;
        try
        {
            BrandName = branding.AppName;
            BrandSubtitle = branding.Subtitle;
            BrandLogoPath = branding.LogoPath;
            BrandThemeMode = branding.ThemeMode;
            BrandBackgroundColor = branding.BackgroundColor;
            BrandHeaderColor = branding.HeaderColor;
            BrandPanelColor = branding.PanelColor;
            BrandPanelAltColor = branding.PanelAltColor;
            BrandTextColor = branding.TextColor;
            BrandMutedTextColor = branding.MutedTextColor;
            BrandAccentColor = branding.AccentColor;
            BrandSecondaryAccentColor = branding.SecondaryAccentColor;
        }
        finally
        {
            _isApplyingSettings = wasApplying;
        }
    }

    private void PersistViewToSettings()
    {
        // `??=` creates a layout when a file left it null. Writes through `layout` land in
        // `_settings` because it is the same object.
        var layout = _settings.CaptionLayout ??= new CaptionLayoutSettings();
        // Branding is rebuilt as a new object from the view properties each time, not edited in
        // place.
        _settings.Branding = new BrandingSettings
        {
            AppName = BrandName,
            Subtitle = BrandSubtitle,
            LogoPath = BrandLogoPath,
            ThemeMode = BrandThemeMode,
            BackgroundColor = BrandBackgroundColor,
            HeaderColor = BrandHeaderColor,
            PanelColor = BrandPanelColor,
            PanelAltColor = BrandPanelAltColor,
            TextColor = BrandTextColor,
            MutedTextColor = BrandMutedTextColor,
            AccentColor = BrandAccentColor,
            SecondaryAccentColor = BrandSecondaryAccentColor
        };
        // A blank folder box keeps the folder already in use rather than writing into the app's
        // working folder.
        if (!string.IsNullOrWhiteSpace(TranscriptRootFolder))
        {
            _settings.TranscriptRootFolder = TranscriptRootFolder.Trim();
        }

        _settings.SelectedTranscriptionProvider = SelectedTranscriptionProvider;
        // With no model selected, the stored id and path are kept, so an unresolved model list
        // does not erase the earlier choice.
        _settings.SelectedSpeechModelId = SelectedSpeechModel?.Model.Id ?? _settings.SelectedSpeechModelId;
        _settings.SelectedSpeechModelPath = SelectedSpeechModel?.LocalPath ?? _settings.SelectedSpeechModelPath;
        _settings.SelectedTranslationModelId = SelectedTranslationModel?.Model.Id ?? _settings.SelectedTranslationModelId;
        _settings.SelectedTranslationModelPath = SelectedTranslationModel?.LocalPath ?? _settings.SelectedTranslationModelPath;
        _settings.SourceLanguage = SourceLanguage;
        _settings.TargetLanguage = TargetLanguage;
        _settings.WhisperTranslateToEnglish = WhisperTranslateToEnglish;
        _settings.TranslationEnabled = TranslationEnabled;
        _settings.LanguageSettingsLocked = LanguageSettingsLocked;
        layout.ShowTestLiveText = ShowTestLiveText;
        layout.ShowTestHistoryText = ShowTestHistoryText;
        layout.QrPanelEnabled = QrPanelEnabled;
        layout.DisplayMode = DisplayMode;
        layout.FontSize = OutputFontSize;
        layout.Alignment = CaptionAlignment;
        layout.VisibleLineCount = VisibleLineCount;
        layout.OutputLayout = SelectedOutputLayout;
        layout.HistoryLineCount = HistoryLineCount;
        layout.HistoryFontSize = HistoryFontSize;
        layout.LivePanelPercent = LivePanelPercent;
        layout.ShowLiveCaptions = ShowLiveCaptionsOnOutput;
        layout.HistoryFlowMode = HistoryFlowMode;
        layout.OutputBackgroundColor = OutputBackgroundColor;
        layout.LiveTextColor = LiveTextColor;
        layout.HistoryTextColor = HistoryTextColor;
        layout.DividerColor = DividerColor;
        layout.StreamTextColor = StreamTextColor;
        layout.LiveBackgroundColor = LiveBackgroundColor;
        layout.HistoryBackgroundColor = HistoryBackgroundColor;
        layout.TestLiveText = TestLiveText;
        layout.TestHistoryText = TestHistoryText;
        layout.QrPanelSide = QrPanelSide;
        layout.QrPanelWidthPercent = QrPanelWidthPercent;
        layout.QrCodeImagePath = QrCodeImagePath;
        layout.QrCodeLink = QrCodeLink;
        layout.QrInstructions = QrInstructions;
        layout.QrContentVerticalPercent = QrContentVerticalPercent;
        _settings.AudioMeterGainDb = AudioMeterGainDb;
        _settings.LeftPanelCollapsed = LeftPanelCollapsed;
        _settings.RightPanelCollapsed = RightPanelCollapsed;
        _settings.MenusLockedWhenCollapsed = MenusLockedWhenCollapsed;
        _settings.ProfanityFilterEnabled = ProfanityFilterEnabled;
        // The view offers no custom-text choice, so a stored CustomText mode survives "Show
        // asterisks" being shown for it.
        _settings.ProfanityReplacementMode = SelectedProfanityReplacement == "Remove word completely"
            ? ProfanityReplacementMode.RemoveWord
            : _settings.ProfanityReplacementMode == ProfanityReplacementMode.CustomText
                ? ProfanityReplacementMode.CustomText
                : ProfanityReplacementMode.Asterisks;
        // Example: "  word1 \r\n\r\nword2" is stored as ["word1", "word2"].
        _settings.ProfanityList = SplitLines(ProfanityListText).ToList();
        _settings.WhitelistTerms = SplitLines(WhitelistText).ToList();
        _settings.CheckForUpdatesOnStartup = CheckForUpdatesOnStartup;
        _settings.PromptForCudaRuntimeOnNvidiaGpu = PromptForCudaRuntimeOnNvidiaGpu;
        _settings.AutoDownloadCudaRuntimeOnNvidiaGpu = AutoDownloadCudaRuntimeOnNvidiaGpu;
        // CleanSingleLine joins a URL pasted across lines into one line with spaces.
        _settings.UpdateFeedUrl = string.IsNullOrWhiteSpace(UpdateFeedUrl) ? AppSettings.DefaultUpdateFeedUrl : CleanSingleLine(UpdateFeedUrl);
        _settings.RoomAgentEnabled = RoomAgentEnabled;
        _settings.RoomAgentBindAddress = string.IsNullOrWhiteSpace(RoomAgentBindAddress) ? null : RoomAgentBindAddress.Trim();
        _settings.RoomAgentPort = RoomAgentPort;
        // A blank id or token keeps the stored one, so clearing the token box does not remove the
        // saved token.
        _settings.RoomAgentId = string.IsNullOrWhiteSpace(_roomAgentId) ? _settings.RoomAgentId : _roomAgentId;
        _settings.RoomAgentAccessToken = string.IsNullOrWhiteSpace(RoomAgentAccessToken) ? _settings.RoomAgentAccessToken : RoomAgentAccessToken.Trim();
        // CleanSingleLine turns null into "", so these names are stored as empty strings, never
        // null.
        _settings.RoomAgentRoomName = CleanSingleLine(RoomAgentRoomName);
        _settings.RoomAgentVenueName = CleanSingleLine(RoomAgentVenueName);
        _settings.RoomAgentAreaName = CleanSingleLine(RoomAgentAreaName);
        _settings.LicenseServerUrl = NormalizeLicenseServerUrl(LicenseServerUrl);
        // The key is passed through NormalizeLicenseKeyInput, which is also applied to whatever
        // text the key box holds.
        _settings.LicenseKey = NormalizeLicenseKeyInput(LicenseKey);
    }

    /// <summary>
    /// Applies a file given on the command line to the loaded settings; returns the status to
    /// show, or null when no file was given.
    /// </summary>
    private async Task<string?> TryApplyStartupSettingsFileAsync(string? path)
    {
        // No path given means no status, so the caller has nothing to show.
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            if (!File.Exists(path))
                return "Startup file not found: " + path;

            // The extension is compared ignoring case. This path only sets `_settings.Branding`:
            // it neither refreshes the view nor saves.
            if (string.Equals(Path.GetExtension(path), ".elcbranding", StringComparison.OrdinalIgnoreCase))
            {
                await ApplyBrandingFileAsync(path, false, false);
                return "Branding loaded: " + Path.GetFileName(path);
            }

            // Any other extension is read as a full settings file, with branding and licence key
            // included.
            await ApplySettingsFileAsync(path, applyBranding: true, applyLicense: true);
            return "Settings loaded: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Startup settings file could not be applied.");
            return "Startup file could not be applied: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes a portable settings file over the current settings. This machine keeps its own room
    /// identity and licence binding; branding and the licence key come along only when asked.
    /// </summary>
    private async Task ApplySettingsFileAsync(string path, bool applyBranding, bool applyLicense)
    {
        // Read errors propagate to the caller; TryApplyStartupSettingsFileAsync catches them.
        var imported = await ReadPortableJsonAsync<AppSettings>(path);
        // These fields are copied from the current settings, so an imported file never changes
        // this machine's room identity or licence state.
        imported.RoomAgentId = _settings.RoomAgentId;
        imported.RoomAgentAccessToken = _settings.RoomAgentAccessToken;
        imported.LicenseMachineId = _settings.LicenseMachineId;
        imported.LicenseStatus = _settings.LicenseStatus;
        imported.LicenseActivatedAtUtc = _settings.LicenseActivatedAtUtc;
        imported.LicenseLastValidatedAtUtc = _settings.LicenseLastValidatedAtUtc;
        imported.LicenseExpiresAtUtc = _settings.LicenseExpiresAtUtc;
        if (!applyLicense)
        {
            imported.LicenseServerUrl = _settings.LicenseServerUrl;
            imported.LicenseKey = _settings.LicenseKey;
        }

        // A file with no branding keeps the current branding even when applyBranding is true.
        if (!applyBranding || imported.Branding is null)
            imported.Branding = _settings.Branding;

        // Explicit nulls or blanks in a hand-edited file fall back to what is in use now.
        imported.CaptionLayout ??= _settings.CaptionLayout;
        imported.ProfanityList ??= _settings.ProfanityList;
        imported.WhitelistTerms ??= _settings.WhitelistTerms;
        imported.KnownRoomAgents ??= _settings.KnownRoomAgents;
        if (string.IsNullOrWhiteSpace(imported.TranscriptRootFolder))
            imported.TranscriptRootFolder = _settings.TranscriptRootFolder;
        if (string.IsNullOrWhiteSpace(imported.ModelRootFolder))
            imported.ModelRootFolder = _settings.ModelRootFolder;

        // `_settings` is swapped for the imported object first, so ApplySettingsToView and the
        // save both read the imported values.
        _settings = imported;
        ApplySettingsToView();
        // Saving comes after the view refresh, so nothing is saved if ApplySettingsToView throws.
        await _settingsService.SaveAsync(_settings);
    }

    /// <summary>
    /// The flags let callers read the file without refreshing the view or saving. The startup path
    /// passes false for both.
    /// </summary>
    private async Task ApplyBrandingFileAsync(string path, bool applyToView, bool save)
    {
        _settings.Branding = await ReadPortableJsonAsync<BrandingSettings>(path);
        if (applyToView)
            ApplyBrandingToView(_settings.Branding);
        if (save)
            await _settingsService.SaveAsync(_settings);
    }

    /// <summary>
    /// A missing file makes File.OpenRead throw. A file holding the JSON literal `null`
    /// deserializes to null and becomes an InvalidDataException.
    /// </summary>
    private static async Task<T> ReadPortableJsonAsync<T>(string path)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, PortableJsonOptions)
            ?? throw new InvalidDataException("The file holds no settings.");
    }

    private static async Task WritePortableJsonAsync<T>(string path, T value)
    {
        // FileMode.Create truncates an existing file, and FileShare.None blocks other access while
        // it is written.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await JsonSerializer.SerializeAsync(stream, value, PortableJsonOptions);
    }

    private static string? ShowSaveFileDialog(string title, string filter, string fileName)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName, OverwritePrompt = true };
        // ShowDialog returns a nullable bool. Only true yields a path; false or null (cancelled)
        // returns null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static string? ShowOpenFileDialog(string title, string filter)
    {
        // CheckFileExists makes the dialog itself reject names of files that do not exist.
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static string MakeSafeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: "Main Hall: Day 1\n" becomes "Main Hall: Day 1" after CleanSingleLine, then
        // "Main Hall- Day 1" because ':' is invalid in Windows file names. Leading and trailing
        // spaces, dots and dashes are then trimmed.
        var safe = new string(CleanSingleLine(name).Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim(' ', '.', '-');
        // A name made only of trimmed characters, such as "...", ends up empty and gets "ELC".
        return string.IsNullOrWhiteSpace(safe) ? "ELC" : safe;
    }

    private static string CleanSingleLine(string? value)
        => string.Join(' ', SplitLines(value));

    private static string[] SplitLines(string? text)
        => (text ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string MatchOption(IEnumerable<string> options, string? value, string fallback)
        => options.FirstOrDefault(option => string.Equals(option, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    private string NormalizeBrandThemeMode(string? value) => MatchOption(BrandThemeModes, value, BrandThemeDark);

    private string NormalizeProfanityReplacementOption(string? value) => MatchOption(ProfanityReplacementOptions, value, "Show asterisks");

    private string NormalizeOutputLayout(string? value) => MatchOption(OutputLayoutModes, value, "Live lower third + history");

    private string NormalizeHistoryFlowMode(string? value) => MatchOption(HistoryFlowModes, value, HistoryNewestAtBottom);

    private string NormalizeQrPanelSide(string? value) => MatchOption(QrPanelSides, value, "Right");

    private void UpdateLanguageStatus()
    {
        // Whisper's own translation takes precedence over TranslationEnabled. Example: with both
        // off and SourceLanguage "Auto", the status reads "Detected-language output".
        TranslationStatus = WhisperTranslateToEnglish
            ? $"Whisper translates {SourceLanguage} speech to English."
            : TranslationEnabled
                ? $"Captions translated to {TargetLanguage} by the local translation provider."
                : $"{(SourceLanguage == "Auto" ? "Detected-language" : SourceLanguage)} output";
    }

    private void RefreshCudaRuntimeStatus()
    {
        // Hardware is detected again on each call rather than cached from startup.
        _graphicsHardwareInfo = GraphicsHardwareInfo.Detect();
        GraphicsHardwareStatus = _graphicsHardwareInfo.Summary;
        var status = GpuRuntimeBootstrap.GetCudaRuntimeStatus();
        CudaRuntimeStatus = status.IsInstalled
            ? "CUDA runtime installed in " + status.RuntimeFolder + "."
            : "CUDA runtime not installed. Missing: " + string.Join(", ", status.MissingFiles) + ".";
    }

    private void EnsureModelFolders()
    {
        try
        {
            // If ModelRootFolder is null, Path.Combine throws ArgumentNullException. The catch
            // below turns that into a status message.
            Directory.CreateDirectory(Path.Combine(_settings.ModelRootFolder!, "SpeechToText"));
            Directory.CreateDirectory(Path.Combine(_settings.ModelRootFolder!, "Translation"));
            DownloadStatus = "Models are local-only, stored in " + _settings.ModelRootFolder + ".";
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Model folders could not be created.");
            DownloadStatus = "Model folder unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Turbo models are fast enough to caption live themselves, so no separate realtime model is
    /// needed beside them.
    /// </summary>
    private static bool IsPreferredPrimarySpeechModel(LocalModelInfo model)
        => model.Id.StartsWith("whisper-ggml-large-v3-turbo", StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        // The `as` casts yield null when an instance does not implement IDisposable, and `?.` then
        // skips the call.
        _roomAgentHost.Dispose();
        (_audioCapture as IDisposable)?.Dispose();
        (_localWhisperProvider as IDisposable)?.Dispose();
    }
}

/*
 * Runs the app's start-up sequence and the caption session, and maps panel-collapse and menu-lock
 * state onto column widths, visibility and status text. InitializeAsync loads settings, optionally
 * applies a startup file, loads model catalogs and starts a background Whisper preload, then
 * refreshes monitors and devices before the optional room agent and CUDA steps. Start and stop
 * share _captionLifecycleLock with a zero-wait try, so a second request reports "already in
 * progress" instead of queuing. Audio switching and realtime model downloads have their own
 * semaphores. Work that runs off the calling thread reports status through RunOnUi.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Microsoft.Win32;
using EventLiveCaptions.Audio;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using EventLiveCaptions.Core.Services;
using EventLiveCaptions.Storage;
using EventLiveCaptions.Transcription;
using EventLiveCaptions.Translation;
using DragEventArgs = System.Windows.DragEventArgs;
using Forms = System.Windows.Forms;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// Start-up and the caption session: side panels, devices, monitors and models, starting and
/// stopping captions, the output window and the file pickers.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IRoomAgentController, IDisposable
{
    /// <summary>
    /// Collapsing or expanding the right panel also drives its column width and its two
    /// complementary visibility bindings.
    /// </summary>
    public bool RightPanelCollapsed
    {
        get => _rightPanelCollapsed;
        set
        {
            // SetProperty returns false when the value is unchanged, so the derived properties are
            // notified only on a real change.
            if (SetProperty(ref _rightPanelCollapsed, value))
            {
                OnPropertyChanged(nameof(RightPanelColumnWidth));
                OnPropertyChanged(nameof(RightPanelExpandedVisibility));
                OnPropertyChanged(nameof(RightPanelCollapsedVisibility));
            }
        }
    }

    /// <summary>
    /// When true, ToggleLeftPanel and ToggleRightPanel refuse to expand a collapsed panel; an
    /// expanded panel can still be collapsed.
    /// </summary>
    public bool MenusLockedWhenCollapsed
    {
        get => _menusLockedWhenCollapsed;
        set
        {
            // MenuLockStatus is computed, so it must be re-announced whenever the lock flag
            // changes.
            if (SetProperty(ref _menusLockedWhenCollapsed, value))
            {
                OnPropertyChanged(nameof(MenuLockStatus));
            }
        }
    }

    public string MenuLockStatus => MenusLockedWhenCollapsed
        ? "Collapsed menus locked. Press Ctrl+Shift+L to unlock."
        : "Collapsed menus can be reopened from the side icons.";

    /// <summary>
    /// Widths are fixed pixel GridLengths: 86 when collapsed, and 330 (left) or 390 (right) when
    /// expanded.
    /// </summary>
    public GridLength LeftPanelColumnWidth => LeftPanelCollapsed ? new GridLength(86) : new GridLength(330);

    public GridLength RightPanelColumnWidth => RightPanelCollapsed ? new GridLength(86) : new GridLength(390);

    /// <summary>
    /// Each panel has an expanded and a collapsed visibility that are always opposite, so exactly
    /// one of the two layouts is shown.
    /// </summary>
    public Visibility LeftPanelExpandedVisibility => LeftPanelCollapsed ? Visibility.Collapsed : Visibility.Visible;

    public Visibility LeftPanelCollapsedVisibility => LeftPanelCollapsed ? Visibility.Visible : Visibility.Collapsed;

    public Visibility RightPanelExpandedVisibility => RightPanelCollapsed ? Visibility.Collapsed : Visibility.Visible;

    public Visibility RightPanelCollapsedVisibility => RightPanelCollapsed ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Expanding is blocked only when the panel is collapsed and menus are locked; the refusal is
    /// reported through SaveStatus and the panel state is left as it is.
    /// </summary>
    private void ToggleLeftPanel()
    {
        if (LeftPanelCollapsed && MenusLockedWhenCollapsed)
        {
            SaveStatus = "Controls menu locked.";
            return;
        }

        LeftPanelCollapsed = !LeftPanelCollapsed;
    }

    private void ToggleRightPanel()
    {
        if (RightPanelCollapsed && MenusLockedWhenCollapsed)
        {
            SaveStatus = "Settings menu locked.";
            return;
        }

        RightPanelCollapsed = !RightPanelCollapsed;
    }

    /// <summary>
    /// Returns early when nothing is locked, so SaveStatus is not overwritten with an unlock
    /// message that means nothing.
    /// </summary>
    private void UnlockCollapsedMenus()
    {
        if (!MenusLockedWhenCollapsed)
        {
            return;
        }

        MenusLockedWhenCollapsed = false;
        SaveStatus = "Collapsed menus unlocked.";
    }

    /// <summary>
    /// Order matters: settings are loaded before anything reads _settings, catalogs are loaded
    /// before the preload reads SelectedSpeechModel, and the devices and monitors are resolved
    /// against the settings already applied.
    /// </summary>
    public async Task InitializeAsync(string? startupSettingsFile = null)
    {
        var loadedSettings = await _settingsService.LoadAsync();
        _settings = loadedSettings;
        // A non-empty message returned here is what later causes the view to be persisted and the
        // settings saved again.
        var startupLoadMessage = await TryApplyStartupSettingsFileAsync(startupSettingsFile);
        ApplySettingsToView();
        EnsureModelFolders();
        RefreshCudaRuntimeStatus();
        await LoadModelCatalogsAsync();
        // Not awaited, so start-up continues while the model loads. Exceptions are caught inside
        // the preload, so the discarded task does not fault unobserved.
        _ = PreloadSelectedWhisperModelAsync();
        RefreshMonitors();
        await RefreshDevicesAsync();
        SessionStatus = "Ready";
        // The view is persisted and saved so that settings applied from the startup file are
        // stored, and the load message replaces SaveStatus.
        if (!string.IsNullOrWhiteSpace(startupLoadMessage))
        {
            PersistViewToSettings();
            await _settingsService.SaveAsync(_settings);
            SaveStatus = startupLoadMessage;
        }
        // The update check runs only when it is enabled and a feed URL is set, and it is not
        // awaited.
        if (CheckForUpdatesOnStartup && !string.IsNullOrWhiteSpace(UpdateFeedUrl))
        {
            _ = CheckForUpdatesAsync(isStartupCheck: true);
        }

        if (RoomAgentEnabled)
        {
            await StartRoomAgentAsync();
        }

        await HandleCudaRuntimeStartupAsync();
    }

    /// <summary>
    /// Rebuilds the input list and re-selects by the previous id, then by the previous name
    /// ignoring case, then by the saved settings id, and finally takes the first device. For
    /// example, if the old id is gone but a device named "USB Mic" is still listed, that device is
    /// chosen by name.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        var previousId = SelectedAudioDevice?.Id;
        var previousName = SelectedAudioDevice?.Name;
        // Devices are enumerated before the flag is raised and the list is cleared, so a failed
        // enumeration leaves the current list and selection untouched.
        var devices = await _audioCapture.GetInputDevicesAsync();

        // The flag is raised only for the duration of the rebuild, and finally lowers it even if a
        // selection handler throws.
        _isRefreshingAudioDevices = true;
        try
        {
            AudioDevices.Clear();
            foreach (var device in devices)
            {
                AudioDevices.Add(device);
            }

            SelectedAudioDevice =
                AudioDevices.FirstOrDefault(device => device.Id == previousId) ??
                AudioDevices.FirstOrDefault(device => string.Equals(device.Name, previousName, StringComparison.OrdinalIgnoreCase)) ??
                AudioDevices.FirstOrDefault(device => device.Id == _settings.SelectedAudioDeviceId) ??
                AudioDevices.FirstOrDefault();
        }
        finally
        {
            _isRefreshingAudioDevices = false;
        }

        // The saved id follows the resolved selection and becomes an empty string when no input
        // exists.
        _settings.SelectedAudioDeviceId = SelectedAudioDevice?.Id ?? string.Empty;
        AudioStatus = SelectedAudioDevice is null
            ? "No audio input found."
            : $"Loaded {AudioDevices.Count} audio input option(s).";

        // Capture is restarted only while captioning, and only if capture has stopped or the
        // resolved id differs ordinally from the previous one. The same device that is still
        // capturing is left alone.
        if (IsCaptioning &&
            SelectedAudioDevice is not null &&
            (!_audioCapture.IsCapturing || !string.Equals(SelectedAudioDevice.Id, previousId, StringComparison.Ordinal)))
        {
            await SwitchAudioInputAsync(SelectedAudioDevice);
        }
    }

    /// <summary>
    /// Monitor selection uses the same fallback chain as the audio refresh, plus a step that
    /// prefers the first non-primary display. On a two-screen setup with nothing remembered, output
    /// therefore lands on the secondary screen.
    /// </summary>
    private void RefreshMonitors()
    {
        var previousId = SelectedMonitor?.Id;
        var previousName = SelectedMonitor?.Name;

        _isRefreshingMonitors = true;
        try
        {
            Monitors.Clear();
            foreach (var monitor in _outputDisplay.GetMonitors())
            {
                Monitors.Add(monitor);
            }

            SelectedMonitor =
                Monitors.FirstOrDefault(monitor => monitor.Id == previousId) ??
                Monitors.FirstOrDefault(monitor => string.Equals(monitor.Name, previousName, StringComparison.OrdinalIgnoreCase)) ??
                Monitors.FirstOrDefault(monitor => monitor.Id == _settings.SelectedOutputMonitorId) ??
                Monitors.FirstOrDefault(monitor => !monitor.IsPrimary) ??
                Monitors.FirstOrDefault();
        }
        finally
        {
            _isRefreshingMonitors = false;
        }

        _settings.SelectedOutputMonitorId = SelectedMonitor?.Id ?? string.Empty;

        // An open output window is moved to the resolved monitor; otherwise only the count is
        // reported.
        if (_outputDisplay.IsOutputOpen && SelectedMonitor is not null)
        {
            SendSelectedMonitorToOutput("Output refreshed on");
        }
        else
        {
            OutputStatus = SelectedMonitor is null
                ? "No output display found."
                : $"Loaded {Monitors.Count} output display(s).";
        }
    }

    /// <summary>
    /// Rebuilds both model lists, each entry holding the model's state under ModelRootFolder.
    /// Speech selection tries the saved id, then a recommended model, then the first entry;
    /// translation tries the saved id, then the first entry. A selection is null when its catalog
    /// is empty.
    /// </summary>
    private async Task LoadModelCatalogsAsync()
    {
        SpeechModelStatus = "Loading local Whisper model catalog...";

        // Both catalogs are fetched before either list is cleared, so a failure in either fetch
        // leaves both lists as they were.
        var speechCatalog = await _localModelService.RefreshCatalogAsync(LocalModelKind.SpeechToText);
        var translationCatalog = await _localModelService.RefreshCatalogAsync(LocalModelKind.Translation);

        SpeechModels.Clear();
        foreach (var model in speechCatalog)
        {
            SpeechModels.Add(new LocalModelOption(_localModelService.GetState(model, _settings.ModelRootFolder)));
        }

        TranslationModels.Clear();
        foreach (var model in translationCatalog)
        {
            TranslationModels.Add(new LocalModelOption(_localModelService.GetState(model, _settings.ModelRootFolder)));
        }

        SelectedSpeechModel =
            SpeechModels.FirstOrDefault(model => model.Model.Id == _settings.SelectedSpeechModelId) ??
            SpeechModels.FirstOrDefault(model => model.Model.IsRecommended) ??
            SpeechModels.FirstOrDefault();

        SelectedTranslationModel =
            TranslationModels.FirstOrDefault(model => model.Model.Id == _settings.SelectedTranslationModelId) ??
            TranslationModels.FirstOrDefault();

        SpeechModelStatus = $"Loaded {SpeechModels.Count} local STT model options.";
        TranslationModelStatus = TranslationModels.Count > 0
            ? "Local translation requires the translation runtime decision."
            : "No local translation models configured.";
    }

    /// <summary>
    /// Returns a completed task when no model is selected or the selected model is not downloaded
    /// on disk. Otherwise it loads the model on a thread-pool task.
    /// </summary>
    private Task PreloadSelectedWhisperModelAsync()
    {
        var model = SelectedSpeechModel?.Model;
        if (model is null)
        {
            return Task.CompletedTask;
        }

        var state = _localModelService.GetState(model, _settings.ModelRootFolder);
        if (!state.IsDownloaded || string.IsNullOrWhiteSpace(state.LocalPath))
        {
            return Task.CompletedTask;
        }

        // These three values are read on the calling thread before Task.Run, so the background
        // initialization uses them as they were at the call.
        var modelPath = state.LocalPath;
        var translateToEnglish = WhisperTranslateToEnglish;
        var sourceLanguage = SourceLanguage;
        RunOnUi(() => SttStatus = $"Preloading Whisper model: {model.DisplayName}...");
        return Task.Run(async () =>
        {
            try
            {
                // The realtime model is resolved, and downloaded if needed, before the primary
                // model is initialized. A null result passes no realtime model or path.
                var realtimeModelState = await EnsureRealtimeSpeechModelAsync();
                await _localWhisperProvider.InitializeAsync(
                    model,
                    modelPath,
                    new TranscriptionProviderOptions(
                        translateToEnglish,
                        sourceLanguage,
                        realtimeModelState?.Model,
                        realtimeModelState?.IsDownloaded == true ? realtimeModelState.LocalPath : null,
                        EnableFinalPolish: true,
                        BuildWhisperInitialPrompt()));
            }
            catch (Exception ex)
            {
                // Failure is logged and shown in SttStatus; nothing is rethrown.
                AppLog.Error(ex, "Local Whisper preload failed.");
                RunOnUi(() => SttStatus = $"Whisper preload failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Returns the model state to use for live captions, or null when no realtime model can be
    /// used. A downloaded, preferred primary selection serves both live and history. Otherwise the
    /// preferred id for the language mode is tried, then a whisper-ggml-base model whose
    /// SourceLanguage is "Auto" (multilingual) or "English", then any base model, then the
    /// selection. For example, with SourceLanguage "Spanish" and no multilingual preferred model
    /// listed, a base model marked "Auto" is chosen.
    /// </summary>
    private async Task<LocalModelState?> EnsureRealtimeSpeechModelAsync()
    {
        if (SelectedSpeechModel is not null && IsPreferredPrimarySpeechModel(SelectedSpeechModel.Model))
        {
            var selectedState = _localModelService.GetState(SelectedSpeechModel.Model, _settings.ModelRootFolder);
            if (selectedState.IsDownloaded)
            {
                RunOnUi(() =>
                {
                    SelectedSpeechModel.UpdateState(selectedState);
                    SpeechModelStatus = $"Using selected primary model for live and history: {SelectedSpeechModel.Model.DisplayName}.";
                });
                return selectedState;
            }
        }

        var preferredRealtimeModelId = ShouldUseMultilingualRealtimeModel()
            ? PreferredRealtimeMultilingualSpeechModelId
            : PreferredRealtimeEnglishSpeechModelId;
        var option =
            SpeechModels.FirstOrDefault(model => string.Equals(model.Model.Id, preferredRealtimeModelId, StringComparison.OrdinalIgnoreCase)) ??
            SpeechModels.FirstOrDefault(model => model.Model.Id.StartsWith("whisper-ggml-base", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(model.Model.SourceLanguage, ShouldUseMultilingualRealtimeModel() ? "Auto" : "English", StringComparison.OrdinalIgnoreCase)) ??
            SpeechModels.FirstOrDefault(model => model.Model.Id.StartsWith("whisper-ggml-base", StringComparison.OrdinalIgnoreCase)) ??
            SelectedSpeechModel;
        if (option is null)
        {
            return null;
        }

        // Serializes the check and download, so a preload and a caption start that race here do
        // not both download. The second caller finds the model downloaded and returns its state.
        await _realtimeModelDownloadLock.WaitAsync();
        try
        {
            var state = _localModelService.GetState(option.Model, _settings.ModelRootFolder);
            if (state.IsDownloaded)
            {
                RunOnUi(() => option.UpdateState(state));
                return state;
            }

            // A model that is missing and cannot be downloaded yields null, and callers then run
            // without a realtime model.
            if (!option.IsDownloadable)
            {
                RunOnUi(() => SpeechModelStatus = "Realtime live model is not downloadable; using selected model for live captions.");
                return null;
            }

            RunOnUi(() => SpeechModelStatus = $"Downloading realtime live model: {option.Model.DisplayName}...");
            var progress = new Progress<DownloadProgressInfo>(info =>
            {
                // When the total size is unknown, integer division shows whole megabytes:
                // 5,767,168 bytes gives "5 MB". Otherwise the percent is shown with no decimals.
                var percent = info.TotalBytes is null ? $"{info.BytesReceived / 1024 / 1024} MB" : $"{info.Percent:0}%";
                RunOnUi(() => SpeechModelStatus = $"Downloading realtime live model: {percent}");
            });
            state = await _localModelService.DownloadAsync(option.Model, _settings.ModelRootFolder, progress);
            RunOnUi(() =>
            {
                option.UpdateState(state);
                SpeechModelStatus = $"Realtime live model ready: {option.Model.DisplayName}.";
            });
            return state;
        }
        catch (Exception ex)
        {
            // A download failure is logged and reported, and null is returned, so caption start
            // continues with only the selected model.
            AppLog.Error(ex, "Realtime live model download failed.");
            RunOnUi(() => SpeechModelStatus = $"Realtime live model download failed; using selected model: {ex.Message}");
            return null;
        }
        finally
        {
            // Released in finally so a failed download cannot leave later callers waiting forever.
            _realtimeModelDownloadLock.Release();
        }
    }

    /// <summary>
    /// Multilingual is chosen when translating to English, or when the source language is set to
    /// anything other than Auto or English, compared ignoring case. "French" gives true; a blank
    /// value or "auto" gives false.
    /// </summary>
    private bool ShouldUseMultilingualRealtimeModel()
    {
        return WhisperTranslateToEnglish ||
            (!string.IsNullOrWhiteSpace(SourceLanguage) &&
             !string.Equals(SourceLanguage, "Auto", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(SourceLanguage, "English", StringComparison.OrdinalIgnoreCase));
    }

    private string? BuildWhisperInitialPrompt()
    {
        // Terms are trimmed, blank entries are dropped, and duplicates are removed ignoring case;
        // Distinct keeps the first spelling. At most 40 terms are kept. For example, "ACME", "
        // acme" and "" reduce to "ACME".
        var terms = SplitLines(WhitelistText)
            .Concat(_settings.WhitelistTerms ?? [])
            .Concat([BrandName, BrandSubtitle])
            .Select(term => term.Trim())
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();

        if (terms.Length == 0)
        {
            return "Transcribe live event speech accurately in English. Preserve names, companies, product names, acronyms, numbers, and technical terms.";
        }

        // Terms are joined with "; " after the fixed instruction, giving for example "...
        // Vocabulary: ACME; Keynote."
        return "Transcribe live event speech accurately in English. Preserve names, companies, product names, acronyms, numbers, and technical terms. Vocabulary: " +
               string.Join("; ", terms) + ".";
    }

    /// <summary>
    /// Setup runs in this order: persist and license check, save settings, prepare the transcript
    /// day, choose the provider, resolve the realtime model, initialize, optionally initialize
    /// translation, and start. Only a running provider sets IsCaptioning and starts audio.
    /// </summary>
    private async Task StartCaptionsAsync()
    {
        // A zero timeout tries the lock once, so a click during a start or stop is reported
        // instead of queued.
        if (!await _captionLifecycleLock.WaitAsync(0))
        {
            SessionStatus = "Caption start/stop already in progress";
            return;
        }

        try
        {
            if (IsCaptioning)
            {
                return;
            }

            AppLog.Info("Starting captions.");
            PersistViewToSettings();
            // Settings are saved even when the license check refuses to start.
            if (!await EnsureLicenseAllowsCaptioningAsync())
            {
                await _settingsService.SaveAsync(_settings);
                return;
            }

            await _settingsService.SaveAsync(_settings);
            await _transcriptStorage.EnsureDayAsync(_settings.TranscriptRootFolder, DateTimeOffset.Now);

            // Only the exact string "Local Whisper" selects the Whisper provider; any other value
            // uses the mock provider.
            _activeTranscriptionProvider = SelectedTranscriptionProvider == "Local Whisper"
                ? _localWhisperProvider
                : _mockTranscriptionProvider;
            var selectedSpeechState = SelectedSpeechModel is null
                ? null
                : _localModelService.GetState(SelectedSpeechModel.Model, _settings.ModelRootFolder);
            var realtimeModelState = SelectedTranscriptionProvider == "Local Whisper"
                ? await EnsureRealtimeSpeechModelAsync()
                : null;
            // The selected model path is passed only when the model is downloaded. Translation to
            // English and final polish are enabled only for Local Whisper.
            await _activeTranscriptionProvider.InitializeAsync(
                SelectedSpeechModel?.Model,
                selectedSpeechState is { IsDownloaded: true } ? selectedSpeechState.LocalPath : null,
                new TranscriptionProviderOptions(
                    SelectedTranscriptionProvider == "Local Whisper" && WhisperTranslateToEnglish,
                    SourceLanguage,
                    realtimeModelState?.Model,
                    realtimeModelState?.IsDownloaded == true ? realtimeModelState.LocalPath : null,
                    EnableFinalPolish: SelectedTranscriptionProvider == "Local Whisper",
                    BuildWhisperInitialPrompt()));
            if (TranslationEnabled && SelectedTranslationModel is not null)
            {
                await _translationProvider.InitializeAsync(SelectedTranslationModel.Model, SelectedTranslationModel.LocalPath);
            }

            await _activeTranscriptionProvider.StartAsync();
            // If the provider did not reach a running state, the method returns without starting
            // audio, and IsCaptioning stays false.
            if (!_activeTranscriptionProvider.IsRunning)
            {
                IsCaptioning = false;
                SessionStatus = "Captions not active";
                return;
            }

            // IsCaptioning is set before audio starts, so an audio start failure goes to the catch
            // block, which resets the flag and stops the provider.
            IsCaptioning = true;
            if (SelectedAudioDevice is not null)
            {
                await _audioCapture.StartAsync(SelectedAudioDevice);
            }
            else
            {
                AudioStatus = "No audio input selected.";
            }

            SessionStatus = "Captions Active";
            AppLog.Info("Captions started.");
        }
        catch (Exception ex)
        {
            AppLog.Error(ex, "Caption start failed.");
            IsCaptioning = false;
            // A provider that started before the failure is stopped, so it does not keep running
            // into the next start.
            if (_activeTranscriptionProvider is { IsRunning: true } startedProvider)
            {
                try
                {
                    // The stop is bounded to two seconds; WaitAsync throws TimeoutException on
                    // expiry, and that is caught here so the lock is still released.
                    await startedProvider.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (Exception stopEx)
                {
                    AppLog.Error(stopEx, "Transcription stop after a failed start failed.");
                }
            }

            SessionStatus = "Caption start failed";
            AudioStatus = $"Start failed: {ex.Message}";
        }
        finally
        {
            _captionLifecycleLock.Release();
        }
    }

    /// <summary>
    /// Uses the same zero-wait lock as the start. The method returns at once with "Stopped" when
    /// nothing is captioning, no provider is held and audio is not capturing. Audio and the
    /// provider are each given two seconds, so a stop takes at most about four seconds. Failures
    /// become warnings, and the status always reaches "Stopped".
    /// </summary>
    private async Task StopCaptionsAsync()
    {
        if (!await _captionLifecycleLock.WaitAsync(0))
        {
            SessionStatus = "Caption start/stop already in progress";
            return;
        }

        try
        {
            if (!IsCaptioning && _activeTranscriptionProvider is null && !_audioCapture.IsCapturing)
            {
                SessionStatus = "Stopped";
                return;
            }

            AppLog.Info("Stopping captions.");
            // The flag is raised for the whole stop and lowered in finally.
            _isStoppingCaptions = true;
            SessionStatus = "Stopping...";
            IsCaptioning = false;

            // The field is cleared before awaiting, so a hung StopAsync does not leave the
            // provider looking active; the local copy is what gets stopped.
            var provider = _activeTranscriptionProvider;
            _activeTranscriptionProvider = null;

            try
            {
                await _audioCapture.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                AppLog.Error(ex, "Audio stop failed.");
                AudioStatus = $"Audio stop warning: {ex.Message}";
            }

            if (provider is not null)
            {
                try
                {
                    await provider.StopAsync().WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch (TimeoutException ex)
                {
                    AppLog.Error(ex, "Transcription stop timed out; continuing shutdown.");
                    SttStatus = "STT stop timed out; continuing.";
                }
                catch (Exception ex)
                {
                    AppLog.Error(ex, "Transcription stop failed.");
                    SttStatus = $"STT stop warning: {ex.Message}";
                }
            }

            SessionStatus = "Stopped";
            AppLog.Info("Captions stopped.");
        }
        finally
        {
            _isStoppingCaptions = false;
            _captionLifecycleLock.Release();
        }
    }

    /// <summary>
    /// Persists the view, saves a snapshot of the session under _settings.TranscriptRootFolder, and
    /// shows the storage result's message.
    /// </summary>
    private async Task SaveSessionAsync()
    {
        PersistViewToSettings();
        var result = await _transcriptStorage.SaveSessionAsync(_settings.TranscriptRootFolder, _captionSession.Snapshot());
        SaveStatus = result.Message;
    }

    private async Task ClearScreenAsync()
    {
        await ClearScreenInternalAsync(showConfirmation: true);
    }

    /// <summary>
    /// With confirmation on, an empty buffer always asks before clearing, whatever
    /// ConfirmBeforeClearScreen says. A non-empty buffer asks only when that setting is on. Without
    /// confirmation, no prompt is shown.
    /// </summary>
    private async Task ClearScreenInternalAsync(bool showConfirmation)
    {
        PersistViewToSettings();
        // The snapshot is taken before any prompt, so what is saved is the buffer as it stood when
        // Clear was invoked.
        var transcriptForSave = _captionSession.Snapshot();
        if (showConfirmation && transcriptForSave.IsEmpty)
        {
            var clearWithoutTranscript = MessageBox.Show(
                "The current session buffer is empty. Clear the screen anyway?",
                "Clear Screen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (clearWithoutTranscript != MessageBoxResult.Yes)
            {
                return;
            }
        }
        else if (showConfirmation && _settings.ConfirmBeforeClearScreen)
        {
            var result = MessageBox.Show(
                "Save the current session transcript and clear the caption screen?",
                "Clear Screen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The transcript is saved before anything is cleared, so a throwing save leaves the
        // session and screen intact.
        if (!transcriptForSave.IsEmpty)
        {
            var saveResult = await _transcriptStorage.SaveSessionAsync(_settings.TranscriptRootFolder, transcriptForSave);
            SaveStatus = saveResult.Message;
        }

        // The session, history, live text and output display are cleared together, and the visible
        // output text is refreshed, so none of them keeps stale captions.
        _captionSession.ClearSession();
        CaptionHistory.Clear();
        LiveCaptionText = string.Empty;
        _liveCaptionRevision++;
        RefreshVisibleOutputText();
        _outputDisplay.Clear();
        // After a clear, the status returns to the current state rather than staying on a save
        // message.
        SessionStatus = IsCaptioning ? "Captions Active" : "Ready";
    }

    private void OpenOutput()
    {
        _outputDisplay.OpenOutput();
        OutputStatus = "Output open.";
    }

    private void SendToOutput()
    {
        if (SelectedMonitor is null)
        {
            OutputStatus = "No output monitor selected.";
            return;
        }

        SendSelectedMonitorToOutput("Output sent to");
    }

    /// <summary>
    /// This is shared by SendToOutput and RefreshMonitors; only the prefix differs, for example
    /// "Output sent to Display 2."
    /// </summary>
    private void SendSelectedMonitorToOutput(string statusPrefix)
    {
        if (SelectedMonitor is null)
        {
            OutputStatus = "No output monitor selected.";
            return;
        }

        _outputDisplay.SendToMonitor(SelectedMonitor);
        OutputStatus = $"{statusPrefix} {SelectedMonitor.Name}.";
    }

    /// <summary>
    /// The semaphore serializes switches. IsCaptioning is re-checked after acquiring it, so a
    /// switch queued behind a stop does nothing. The device id is saved only after StartAsync
    /// succeeds, and failures appear in AudioStatus instead of being thrown.
    /// </summary>
    private async Task SwitchAudioInputAsync(AudioInputDevice device)
    {
        if (device is null)
        {
            AudioStatus = "No audio input selected.";
            return;
        }

        await _audioSwitchLock.WaitAsync();
        try
        {
            if (!IsCaptioning)
            {
                return;
            }

            AudioStatus = $"Switching audio to {device.Name}...";
            await _audioCapture.StartAsync(device);
            _settings.SelectedAudioDeviceId = device.Id;
        }
        catch (Exception ex)
        {
            AudioStatus = $"Audio switch failed: {ex.Message}";
        }
        finally
        {
            _audioSwitchLock.Release();
        }
    }

    private void BrowseTranscriptFolder()
    {
        // The dialog opens at the current folder, and only OK changes the property.
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose Event Live Captions transcript folder",
            SelectedPath = TranscriptRootFolder
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            TranscriptRootFolder = dialog.SelectedPath;
        }
    }

    private void OpenTranscriptFolder()
    {
        // CreateDirectory does nothing if the folder already exists. It ensures the folder exists
        // before the shell is asked to open it.
        Directory.CreateDirectory(TranscriptRootFolder);
        Process.Start(new ProcessStartInfo
        {
            FileName = TranscriptRootFolder,
            UseShellExecute = true
        });
    }

    private void BrowseQrImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose QR code image",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*",
            CheckFileExists = true
        };

        // The WPF dialog returns bool?, so only an explicit true counts. Choosing an image also
        // turns the QR panel on.
        if (dialog.ShowDialog() == true)
        {
            QrCodeImagePath = dialog.FileName;
            QrPanelEnabled = true;
        }
    }

    private void ClearQrImage()
    {
        // Only the path is cleared; QrPanelEnabled keeps its current value.
        QrCodeImagePath = string.Empty;
    }

    private void BrowseBrandLogo()
    {
        // The WinForms dialog is disposed through using, and the logo path changes only on OK.
        using var dialog = new Forms.OpenFileDialog
        {
            Title = "Choose company logo",
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico|All files|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            BrandLogoPath = dialog.FileName;
        }
    }

    private void ClearBrandLogo()
    {
        BrandLogoPath = string.Empty;
    }
}

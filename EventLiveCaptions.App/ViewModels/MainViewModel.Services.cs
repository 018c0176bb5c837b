/*
 * Handles the view model's work that reaches outside the window: exporting and importing branding
 * and settings files, downloading speech and translation models and the CUDA runtime pack,
 * activating and validating the licence against a server, checking for updates, and running the
 * room agent host and room discovery. Most commands copy the view into _settings with
 * PersistViewToSettings, do their work, save _settings through _settingsService, and report the
 * outcome in a status property rather than throwing. Before captioning,
 * EnsureLicenseAllowsCaptioningAsync accepts a recent cached validation; otherwise it asks the
 * server, and ValidateLicenseWithServerAsync falls back to HasOfflineGrace when that call throws.
 * The room agent host calls back through the public IRoomAgentController methods, which move onto
 * the UI dispatcher before they read view state.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using Velopack;
using EventLiveCaptions.Audio;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Storage;
using EventLiveCaptions.Transcription;
using EventLiveCaptions.Translation;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// What the view model drives outside itself: portable files, model and CUDA runtime downloads,
/// the licence, updates and the room agent host.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IRoomAgentController, IDisposable
{
    /// <summary>
    /// Writes only _settings.Branding to the chosen file. The view is persisted first so that edits
    /// not yet copied into settings are included. A cancelled dialog gives a blank path, and the
    /// method then returns without changing any status.
    /// </summary>
    private async Task SaveBrandingFileAsync()
    {
        try
        {
            PersistViewToSettings();
            var path = ShowSaveFileDialog("Save ELC branding file", "ELC Branding (*.elcbranding)|*.elcbranding|JSON (*.json)|*.json|All files (*.*)|*.*", MakeSafeFileName(BrandName) + "-branding.elcbranding");
            if (string.IsNullOrWhiteSpace(path)) return;
            await WritePortableJsonAsync(path, _settings.Branding);
            // The association call sits inside the try, so if it throws, the file is already
            // written but the status still reports a failed save.
            FileAssociationService.RegisterCurrentUserAssociations();
            SaveStatus = "Branding file saved: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            // Failures from the dialog, the write or the association step all end up here as a
            // status message and are not rethrown.
            SaveStatus = "Branding save failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The path goes to ApplyBrandingFileAsync. The success status is set only if that call returns
    /// without throwing.
    /// </summary>
    private async Task LoadBrandingFileAsync()
    {
        try
        {
            var path = ShowOpenFileDialog("Load ELC branding file", "ELC Branding (*.elcbranding)|*.elcbranding|JSON (*.json)|*.json|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            await ApplyBrandingFileAsync(path, true, true);
            SaveStatus = "Branding loaded: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            SaveStatus = "Branding load failed: " + ex.Message;
        }
    }

    private async Task SaveConfigFileAsync()
    {
        try
        {
            PersistViewToSettings();
            var path = ShowSaveFileDialog("Save ELC settings file", "ELC Settings (*.elcsettings)|*.elcsettings|JSON (*.json)|*.json|All files (*.*)|*.*", MakeSafeFileName(BrandName) + "-settings.elcsettings");
            if (string.IsNullOrWhiteSpace(path)) return;
            // Saves to the app's own settings store before the portable copy is written, so both
            // hold the same content. If the store save throws, no portable file is written.
            await _settingsService.SaveAsync(_settings);
            await WritePortableJsonAsync(path, _settings);
            FileAssociationService.RegisterCurrentUserAssociations();
            SaveStatus = "Settings file saved: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            SaveStatus = "Settings file save failed: " + ex.Message;
        }
    }

    private async Task LoadConfigFileAsync()
    {
        try
        {
            var path = ShowOpenFileDialog("Load ELC settings file", "ELC Settings (*.elcsettings)|*.elcsettings|JSON (*.json)|*.json|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            // Branding and licence values in the file are applied together with the other
            // settings.
            await ApplySettingsFileAsync(path, applyBranding: true, applyLicense: true);
            SaveStatus = "Settings loaded: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            SaveStatus = "Settings file load failed: " + ex.Message;
        }
    }

    /// <summary>
    /// A model must be selected first. Its LocalPath is then recorded in _settings but not saved
    /// here; a later save writes it to the store.
    /// </summary>
    private async Task DownloadSpeechModelAsync()
    {
        if (SelectedSpeechModel is null)
        {
            SpeechModelStatus = "Choose a speech model first.";
            return;
        }

        await DownloadModelAsync(SelectedSpeechModel, status => SpeechModelStatus = status);
        _settings.SelectedSpeechModelPath = SelectedSpeechModel.LocalPath;
    }

    /// <summary>
    /// The command binding uses the non-startup wording for the first status message.
    /// </summary>
    private Task DownloadCudaRuntimeAsync() => DownloadCudaRuntimeAsync(false);

    private async Task DownloadCudaRuntimeAsync(bool isStartupInstall)
    {
        try
        {
            PersistViewToSettings();
            CudaRuntimeStatus = isStartupInstall ? "NVIDIA GPU detected. Downloading CUDA runtime pack..." : "Downloading CUDA runtime pack...";
            // Progress<T> posts each report to the context it was created on, so status updates
            // reach the bound property on that thread. Without a total size, the byte count is
            // shown in whole MB, e.g. 52428800 bytes shows "50 MB". With a total, the percent is
            // rounded to a whole number, e.g. 42.6 shows "43%".
            var progress = new Progress<CudaRuntimeDownloadProgress>(info =>
            {
                var size = info.TotalBytes is null ? $"{info.BytesReceived / 1024 / 1024} MB" : $"{info.Percent:0}%";
                CudaRuntimeStatus = "Downloading CUDA runtime pack: " + size;
            });
            await _cudaRuntimeDownloadService.InstallAsync(_settings.CudaRuntimeManifestUrl, progress);
            // Clears the dismissal flag, so HandleCudaRuntimeStartupAsync can prompt again if the
            // runtime is later found to be missing.
            _settings.CudaRuntimePromptDismissed = false;
            RefreshCudaRuntimeStatus();
            SaveStatus = "CUDA runtime installed.";
            await _settingsService.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            CudaRuntimeStatus = "CUDA runtime download failed: " + ex.Message;
            SaveStatus = "CUDA runtime download failed.";
        }
    }

    /// <summary>
    /// The startup checks run in order. Nothing happens when the runtime is already installed or
    /// there is no NVIDIA GPU. Otherwise the auto-download setting wins, and the question is asked
    /// only when prompting is enabled and the user has not dismissed it before.
    /// </summary>
    private async Task HandleCudaRuntimeStartupAsync()
    {
        if (GpuRuntimeBootstrap.GetCudaRuntimeStatus().IsInstalled || !_graphicsHardwareInfo.HasNvidiaGpu)
            return;

        if (AutoDownloadCudaRuntimeOnNvidiaGpu)
        {
            await DownloadCudaRuntimeAsync(true);
            return;
        }

        if (!PromptForCudaRuntimeOnNvidiaGpu || _settings.CudaRuntimePromptDismissed)
            return;

        // The prompt time is only held in _settings here; whichever save runs later writes it.
        _settings.CudaRuntimeLastPromptedAtUtc = DateTimeOffset.UtcNow;
        var answer = System.Windows.MessageBox.Show(
            _graphicsHardwareInfo.Summary + Environment.NewLine + Environment.NewLine +
            "The CUDA runtime pack is not installed. Download it now so Local Whisper can use NVIDIA acceleration? " +
            "The download is about 522 MB. You can skip this and install it later from Controls.",
            "Install CUDA Runtime",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (answer == MessageBoxResult.Yes)
        {
            await DownloadCudaRuntimeAsync(true);
            return;
        }

        // A No answer is stored as a dismissal, and later startups skip the prompt until a
        // successful install clears it.
        _settings.CudaRuntimePromptDismissed = true;
        PersistViewToSettings();
        await _settingsService.SaveAsync(_settings);
        RefreshCudaRuntimeStatus();
        SaveStatus = "CUDA runtime skipped. You can install it later from Controls.";
    }

    /// <summary>
    /// Same flow as the speech model download, but routed to the translation status property and
    /// path setting.
    /// </summary>
    private async Task DownloadTranslationModelAsync()
    {
        if (SelectedTranslationModel is null)
        {
            TranslationModelStatus = "Choose a translation model first.";
            return;
        }

        await DownloadModelAsync(SelectedTranslationModel, status => TranslationModelStatus = status);
        _settings.SelectedTranslationModelPath = SelectedTranslationModel.LocalPath;
    }

    /// <summary>
    /// Shared by both model kinds. setStatus sends every message to the caller's own status
    /// property. Options that cannot be downloaded stop with an explanation. Exceptions become a
    /// status message and are not thrown, so the caller's next line runs either way.
    /// </summary>
    private async Task DownloadModelAsync(LocalModelOption option, Action<string> setStatus)
    {
        if (!option.IsDownloadable)
        {
            setStatus("This local model needs a configured model folder/runtime before download can be automated.");
            return;
        }

        try
        {
            setStatus("Downloading " + option.Model.DisplayName + "...");
            var progress = new Progress<DownloadProgressInfo>(info =>
            {
                var size = info.TotalBytes is null ? $"{info.BytesReceived / 1024 / 1024} MB" : $"{info.Percent:0}%";
                setStatus("Downloading " + info.Model.DisplayName + ": " + size);
            });
            // Models are placed under _settings.ModelRootFolder. The progress text uses the same
            // MB or percent rule as the CUDA download.
            var state = await _localModelService.DownloadAsync(option.Model, _settings.ModelRootFolder, progress);
            // The option takes the state returned by the service, so its bound display reflects
            // the finished download.
            option.UpdateState(state);
            setStatus("Downloaded " + option.Model.DisplayName + ".");
        }
        catch (Exception ex)
        {
            setStatus("Download failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The view is persisted first so that a key typed in the box reaches _settings.
    /// HasLicenseKeyAndServer sets its own status text when it refuses.
    /// </summary>
    private async Task ActivateLicenseAsync()
    {
        PersistViewToSettings();

        if (!HasLicenseKeyAndServer())
            return;

        LicenseStatusText = "Activating license...";
        try
        {
            var response = await _licenseClient.ActivateAsync(_settings.LicenseServerUrl, BuildLicenseRequest());
            ApplyLicenseResponse(response, isActivation: true);
            // Copies the stored key back into the bound property after the response has been
            // applied. Settings are saved only when the server call does not throw.
            LicenseKey = _settings.LicenseKey;
            await _settingsService.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            LicenseStatusText = "Activation failed: " + ex.Message;
            SaveStatus = "License activation failed.";
        }
    }

    private async Task ValidateLicenseAsync()
    {
        PersistViewToSettings();
        // Uses offline grace, so the result can be true even when the server is unreachable.
        // Settings are saved whatever the result.
        var valid = await ValidateLicenseWithServerAsync(allowOfflineGrace: true);
        LicenseKey = _settings.LicenseKey;
        await _settingsService.SaveAsync(_settings);
        SaveStatus = valid ? "License validated." : "License validation failed.";
    }

    /// <summary>
    /// Only the part of the clipboard text that matches LicenseKeyPattern is kept, so surrounding
    /// text is dropped. The key is only placed in the box; activation is a separate step.
    /// </summary>
    private void PasteLicenseKeyFromClipboard()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                LicenseStatusText = "Clipboard does not contain text.";
                return;
            }

            var text = System.Windows.Clipboard.GetText();
            var key = ExtractLicenseKey(text);
            if (string.IsNullOrWhiteSpace(key))
            {
                LicenseStatusText = "Clipboard does not contain a license key. License keys start with ELC-.";
                return;
            }

            LicenseKey = key;
            LicenseStatusText = "License key pasted. Click Activate to bind this machine.";
            SaveStatus = "License key pasted.";
        }
        catch (Exception ex)
        {
            // Clipboard calls can throw, for example while another process holds the clipboard, so
            // failures are shown instead of propagated.
            LicenseStatusText = "Clipboard paste failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Resets every licence field to the not-activated state. The machine ID is set to this machine
    /// so that later comparisons against _machineId still match. The result is saved immediately.
    /// </summary>
    private async Task ClearLicenseAsync()
    {
        LicenseKey = string.Empty;
        _settings.LicenseKey = string.Empty;
        _settings.LicenseStatus = "not_activated";
        _settings.LicenseActivatedAtUtc = null;
        _settings.LicenseLastValidatedAtUtc = null;
        _settings.LicenseExpiresAtUtc = null;
        _settings.LicenseMachineId = _machineId;
        UpdateLicenseStatusFromSettings();
        await _settingsService.SaveAsync(_settings);
        SaveStatus = "Local license cleared.";
    }

    /// <summary>
    /// Acts as a gate before captions start. A recent cached validation skips the network. A
    /// missing or badly formed key blocks at once. Otherwise the server decides, with offline grace
    /// allowed.
    /// </summary>
    private async Task<bool> EnsureLicenseAllowsCaptioningAsync()
    {
        if (HasFreshValidLicense())
            return true;

        if (!HasLicenseKeyAndServer())
        {
            SaveStatus = "License required before starting captions.";
            SessionStatus = "License required";
            return false;
        }

        var valid = await ValidateLicenseWithServerAsync(allowOfflineGrace: true);
        if (!valid)
        {
            SessionStatus = "License required";
            SaveStatus = "Captions blocked until license validates.";
        }

        return valid;
    }

    /// <summary>
    /// Returns true only when the server answers with Valid set, or when the call throws and
    /// offline grace holds. A null response is reported by ApplyLicenseResponse and gives false.
    /// </summary>
    private async Task<bool> ValidateLicenseWithServerAsync(bool allowOfflineGrace)
    {
        if (!HasLicenseKeyAndServer())
            return false;

        LicenseStatusText = "Checking license...";
        try
        {
            var response = await _licenseClient.ValidateAsync(_settings.LicenseServerUrl, BuildLicenseRequest());
            ApplyLicenseResponse(response, isActivation: false);
            return response?.Valid == true;
        }
        catch (Exception ex) when (allowOfflineGrace && HasOfflineGrace())
        {
            LicenseStatusText = "Offline grace active. Server check failed: " + ex.Message;
            LicenseLastCheckedText = FormatNullableDate(_settings.LicenseLastValidatedAtUtc, "Last good check");
            return true;
        }
        catch (Exception ex)
        {
            LicenseStatusText = "License check failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks the server URL, then that a key is present, then the key's format. The first problem
    /// found is written to LicenseStatusText as a side effect.
    /// </summary>
    private bool HasLicenseKeyAndServer()
    {
        if (string.IsNullOrWhiteSpace(_settings.LicenseServerUrl))
        {
            LicenseStatusText = "License server URL is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(_settings.LicenseKey))
        {
            LicenseStatusText = "Enter a license key to activate this machine.";
            return false;
        }

        var problem = GetLicenseKeyProblem(_settings.LicenseKey);
        if (!string.IsNullOrWhiteSpace(problem))
        {
            LicenseStatusText = problem;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Counts as fresh only when there is a key, the stored machine ID matches this machine in any
    /// letter case, the status is "active", the licence has not expired, and the last validation is
    /// under 12 hours old. For example, 11h59m ago passes and exactly 12h fails, because the
    /// comparison is strict.
    /// </summary>
    private bool HasFreshValidLicense()
    {
        var now = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(_settings.LicenseKey)
            || string.IsNullOrWhiteSpace(_settings.LicenseMachineId)
            || !string.Equals(_settings.LicenseMachineId, _machineId, StringComparison.OrdinalIgnoreCase)
            || !IsLicenseStatusActive(_settings.LicenseStatus))
        {
            return false;
        }

        if (_settings.LicenseExpiresAtUtc is { } expires && expires <= now)
            return false;

        if (_settings.LicenseLastValidatedAtUtc is not { } lastValidated)
            return false;

        return now - lastValidated < TimeSpan.FromHours(12);
    }

    /// <summary>
    /// Makes the same identity, status and expiry checks as HasFreshValidLicense, but also requires
    /// a last-validation time and measures the window in days.
    /// </summary>
    private bool HasOfflineGrace()
    {
        var now = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(_settings.LicenseKey)
            || string.IsNullOrWhiteSpace(_settings.LicenseMachineId)
            || !string.Equals(_settings.LicenseMachineId, _machineId, StringComparison.OrdinalIgnoreCase)
            || !IsLicenseStatusActive(_settings.LicenseStatus)
            || _settings.LicenseLastValidatedAtUtc is not { } lastValidated)
        {
            return false;
        }

        if (_settings.LicenseExpiresAtUtc is { } expires && expires <= now)
            return false;

        // The configured days are clamped to 1–30, so 0 becomes 1 and 45 becomes 30. The bound is
        // inclusive: with 7 days, a check exactly 7 days old still passes.
        var graceDays = Math.Clamp(_settings.LicenseOfflineGraceDays, 1, 30);
        return now - lastValidated <= TimeSpan.FromDays(graceDays);
    }

    /// <summary>
    /// The key is normalized before sending, so spaces and lowercase letters from user input are
    /// not passed to the server.
    /// </summary>
    private LicenseActivationRequest BuildLicenseRequest()
        => new(NormalizeLicenseKeyInput(_settings.LicenseKey), _machineId, Environment.MachineName, GetAppVersion());

    /// <summary>
    /// Status and expiry are overwritten from every non-null response, valid or not. The machine ID
    /// and last-validated time change only on a valid response. The activation time is set only
    /// once, on the first successful activation, because of ??=.
    /// </summary>
    private void ApplyLicenseResponse(LicenseCheckResponse? response, bool isActivation)
    {
        if (response is null)
        {
            LicenseStatusText = "License server did not return a usable response.";
            return;
        }

        _settings.LicenseStatus = response.Status;
        _settings.LicenseExpiresAtUtc = response.ExpiresAt;

        if (response.Valid)
        {
            var now = DateTimeOffset.UtcNow;
            // Prefers the machine ID returned by the server and falls back to the local one when
            // that is blank.
            _settings.LicenseMachineId = string.IsNullOrWhiteSpace(response.MachineId) ? _machineId : response.MachineId;
            _settings.LicenseLastValidatedAtUtc = now;
            if (isActivation)
                _settings.LicenseActivatedAtUtc ??= now;
        }

        UpdateLicenseStatusFromSettings(response.Message);
    }

    /// <summary>
    /// After CleanSingleLine, all spaces are removed and the text is uppercased; e.g. "elc-ab12
    /// cd34" becomes "ELC-AB12CD34". The pattern match is then returned, or the cleaned text itself
    /// when nothing matches.
    /// </summary>
    private static string NormalizeLicenseKeyInput(string? value)
    {
        var trimmed = CleanSingleLine(value).Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        return ExtractLicenseKey(trimmed) ?? trimmed;
    }

    /// <summary>
    /// Returns the first pattern match, uppercased, or null for blank input or when there is no
    /// match.
    /// </summary>
    private static string? ExtractLicenseKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var match = LicenseKeyPattern.Match(value);
        return match.Success ? match.Value.ToUpperInvariant() : null;
    }

    private static string GetLicenseKeyHelpText(string? value)
    {
        var problem = GetLicenseKeyProblem(value);
        return string.IsNullOrWhiteSpace(problem)
            ? "License key format looks good. Use Activate to bind this machine."
            : problem;
    }

    /// <summary>
    /// Returns null when the key's format is acceptable. The GUID test runs before the pattern test
    /// so that a pasted License ID gets its own, more specific message.
    /// </summary>
    private static string? GetLicenseKeyProblem(string? value)
    {
        var trimmed = CleanSingleLine(value);
        if (string.IsNullOrWhiteSpace(trimmed))
            return "Paste the license key that starts with ELC-, not the License ID.";

        if (Guid.TryParse(trimmed, out _))
            return "That looks like a License ID. Paste the License Key instead; it starts with ELC-.";

        return LicenseKeyPattern.IsMatch(trimmed)
            ? null
            : "License keys look like ELC-XXXX-XXXX-XXXX-XXXX.";
    }

    /// <summary>
    /// The active state is recomputed from the stored status, machine ID and expiry; the
    /// last-validated time plays no part here. A server message replaces the default text, e.g.
    /// status "expired" with no message shows "License status: expired".
    /// </summary>
    private void UpdateLicenseStatusFromSettings(string? serverMessage = null)
    {
        var active = IsLicenseStatusActive(_settings.LicenseStatus)
            && string.Equals(_settings.LicenseMachineId, _machineId, StringComparison.OrdinalIgnoreCase)
            && (_settings.LicenseExpiresAtUtc is null || _settings.LicenseExpiresAtUtc.Value > DateTimeOffset.UtcNow);

        LicenseStatusText = string.IsNullOrWhiteSpace(serverMessage)
            ? (active ? "License active on this machine." : "License status: " + _settings.LicenseStatus)
            : (active ? "License active. " + serverMessage : serverMessage);
        LicenseLastCheckedText = FormatNullableDate(_settings.LicenseLastValidatedAtUtc, "Last checked");
        LicenseExpiresText = FormatNullableDate(_settings.LicenseExpiresAtUtc, "Expires");
    }

    /// <summary>
    /// A blank value falls back to the built-in server address. Otherwise the value is trimmed and
    /// any trailing '/' characters are removed.
    /// </summary>
    private static string NormalizeLicenseServerUrl(string? value)
        => string.IsNullOrWhiteSpace(value) ? "https://licensing.vendor.example" : value.Trim().TrimEnd('/');

    /// <summary>
    /// Only the status "active", in any letter case, counts as active.
    /// </summary>
    private static bool IsLicenseStatusActive(string? status)
        => string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The "g" format shows the local time as a short date and time in the current culture.
    /// </summary>
    private static string FormatNullableDate(DateTimeOffset? value, string label)
        => value is null ? label + ": none" : $"{label}: {value.Value.LocalDateTime:g}";

    /// <summary>
    /// Reports Major.Minor.Build and drops the revision. The literal is used only when the assembly
    /// has no version.
    /// </summary>
    private static string GetAppVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is null ? "1.8.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private Task CheckForUpdatesAsync()
        => CheckForUpdatesAsync(isStartupCheck: false);

    /// <summary>
    /// Returns without checking when no feed is configured. It also refuses while captions run,
    /// because accepting an update restarts the app.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool isStartupCheck)
    {
        PersistViewToSettings();

        if (string.IsNullOrWhiteSpace(_settings.UpdateFeedUrl))
        {
            UpdateStatus = "No update feed configured.";
            return;
        }

        if (IsCaptioning)
        {
            UpdateStatus = "Stop captions before applying updates.";
            return;
        }

        try
        {
            UpdateStatus = "Checking for updates...";

            var manager = new UpdateManager(_settings.UpdateFeedUrl);
            var updateInfo = await manager.CheckForUpdatesAsync();
            // A null result from the update manager means the feed has no newer release.
            if (updateInfo is null)
            {
                UpdateStatus = isStartupCheck ? "App is up to date." : "No updates available.";
                return;
            }

            var version = updateInfo.TargetFullRelease.Version.ToString();
            var answer = System.Windows.MessageBox.Show(
                $"{BrandName} {version} is available. Download and restart now?",
                "Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (answer != MessageBoxResult.Yes)
            {
                UpdateStatus = "Update " + version + " available.";
                return;
            }

            UpdateStatus = $"Downloading update {version}...";
            await manager.DownloadUpdatesAsync(updateInfo, progress: null);

            UpdateStatus = $"Applying update {version} and restarting...";
            // Applies the downloaded release and restarts the app, so no status update follows
            // this line.
            manager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception ex)
        {
            // Matches the exception by its type name, so any type whose name contains
            // "NotInstalled" gets the installed-app message.
            UpdateStatus = ex.GetType().Name.Contains("NotInstalled", StringComparison.OrdinalIgnoreCase)
                ? "Updates require the installed app, not a debug build."
                : "Update check failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves first and then syncs the room agent, so changing the agent's enabled state takes
    /// effect when settings are saved.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        PersistViewToSettings();
        await _settingsService.SaveAsync(_settings);
        await SyncRoomAgentStateAsync();
        SaveStatus = "Settings saved.";
    }

    /// <summary>
    /// The token is ensured before the options are built, so the host starts with one.
    /// </summary>
    private async Task StartRoomAgentAsync()
    {
        PersistViewToSettings();
        EnsureRoomAgentToken();
        try
        {
            // The port is clamped to 1024–65535, e.g. 80 becomes 1024 and 70000 becomes 65535.
            var options = new RoomAgentOptions(
                _settings.RoomAgentBindAddress,
                Math.Clamp(_settings.RoomAgentPort, 1024, 65535),
                _settings.RoomAgentId,
                _machineId,
                _settings.RoomAgentAccessToken,
                _settings.RoomAgentRoomName,
                _settings.RoomAgentVenueName,
                _settings.RoomAgentAreaName);
            // Passes this view model as the controller, so the host calls back into the
            // IRoomAgentController members below.
            await _roomAgentHost.StartAsync(options, this);
            RoomAgentEnabled = true;
            _settings.RoomAgentEnabled = true;
            RoomAgentStatus = "Room Agent running at " + _roomAgentHost.Endpoint;
            await _settingsService.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            // A failed start turns the enabled flag off in both the view and settings, and saves
            // it, so the UI shows the agent as stopped.
            RoomAgentEnabled = false;
            _settings.RoomAgentEnabled = false;
            RoomAgentStatus = "Room Agent failed to start: " + ex.Message;
            await _settingsService.SaveAsync(_settings);
        }
    }

    private async Task StopRoomAgentAsync()
    {
        _roomAgentHost.Stop();
        RoomAgentEnabled = false;
        _settings.RoomAgentEnabled = false;
        RoomAgentStatus = "Room Agent stopped.";
        await _settingsService.SaveAsync(_settings);
    }

    /// <summary>
    /// When enabled, it calls StartAsync again. When disabled, it stops a running host; with no
    /// host running, only the status changes.
    /// </summary>
    private async Task SyncRoomAgentStateAsync()
    {
        if (RoomAgentEnabled)
            await StartRoomAgentAsync();
        else if (_roomAgentHost.IsRunning)
            await StopRoomAgentAsync();
        else
            RoomAgentStatus = "Room Agent stopped.";
    }

    /// <summary>
    /// Only the bound property changes here; nothing is passed to the host or saved at this point.
    /// </summary>
    private void RegenerateRoomAgentToken()
    {
        RoomAgentAccessToken = GenerateRoomAgentToken();
        RoomAgentStatus = "Room Agent token regenerated. Save settings to apply it.";
    }

    /// <summary>
    /// Opens a five-minute pairing window. RandomNumberGenerator's upper bound is exclusive, so the
    /// PIN is a six-digit value from 100000 to 999999, formatted with the invariant culture so it
    /// contains digits only.
    /// </summary>
    private void StartRoomAgentPairing()
    {
        EnsureRoomAgentToken();
        _roomAgentPairingExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(5);
        var pinValue = RandomNumberGenerator.GetInt32(100000, 1000000);
        RoomAgentPairingPin = pinValue.ToString(CultureInfo.InvariantCulture);
        RoomAgentPairingStatus = $"Pairing PIN active until {_roomAgentPairingExpiresAtUtc.Value.LocalDateTime:t}.";
        RoomAgentStatus = "Room Agent pairing PIN: " + RoomAgentPairingPin;
    }

    /// <summary>
    /// Clears the expiry and replaces the PIN with display text.
    /// </summary>
    private void StopRoomAgentPairing()
    {
        _roomAgentPairingExpiresAtUtc = null;
        RoomAgentPairingPin = "Pairing inactive";
        RoomAgentPairingStatus = "Pairing inactive.";
    }

    /// <summary>
    /// Host callbacks can arrive on other threads. CheckAccess runs the call directly when already
    /// on the UI thread; otherwise InvokeAsync queues it on the dispatcher and returns its task.
    /// </summary>
    public Task<RoomAgentHealth> GetRoomAgentHealthAsync()
        => _dispatcher.CheckAccess()
            ? Task.FromResult(CreateRoomAgentHealth())
            : _dispatcher.InvokeAsync(CreateRoomAgentHealth).Task;

    public Task<RoomAgentDiscoveryAnnouncement> GetRoomAgentDiscoveryAnnouncementAsync()
        => _dispatcher.CheckAccess()
            ? Task.FromResult(CreateRoomAgentDiscoveryAnnouncement())
            : _dispatcher.InvokeAsync(CreateRoomAgentDiscoveryAnnouncement).Task;

    public Task<RoomAgentPairingInfo> GetRoomAgentPairingInfoAsync()
        => _dispatcher.CheckAccess()
            ? Task.FromResult(CreateRoomAgentPairingInfo())
            : _dispatcher.InvokeAsync(CreateRoomAgentPairingInfo).Task;

    /// <summary>
    /// PairRoomAgentOnUiAsync is itself async, so InvokeAsync yields a task of a task. The double
    /// await unwraps both, and the caller receives the result after the settings save has finished.
    /// </summary>
    public async Task<RoomAgentPairingResult> PairRoomAgentAsync(RoomAgentPairingRequest request)
    {
        if (_dispatcher.CheckAccess())
            return await PairRoomAgentOnUiAsync(request);

        return await await _dispatcher.InvokeAsync(() => PairRoomAgentOnUiAsync(request));
    }

    /// <summary>
    /// Fails with an empty token and no health when pairing is inactive or the trimmed PIN differs
    /// under an ordinal comparison. On success, pairing is stopped before anything else, so a PIN
    /// works only once.
    /// </summary>
    private async Task<RoomAgentPairingResult> PairRoomAgentOnUiAsync(RoomAgentPairingRequest request)
    {
        EnsureRoomAgentToken();
        if (!IsRoomPairingActive())
            return new RoomAgentPairingResult(false, "Pairing is not active on this room.", string.Empty, null);

        if (!string.Equals(request.Pin.Trim(), RoomAgentPairingPin, StringComparison.Ordinal))
            return new RoomAgentPairingResult(false, "Pairing PIN did not match.", string.Empty, null);

        StopRoomAgentPairing();
        // The running host's token goes to the view and settings before saving, so the token
        // handed to the controller is the one the host checks and the persisted one; a
        // regenerated token that was never saved is dropped.
        RoomAgentAccessToken = _roomAgentHost.AccessToken;
        _settings.RoomAgentAccessToken = RoomAgentAccessToken;
        await _settingsService.SaveAsync(_settings);
        RoomAgentStatus = string.IsNullOrWhiteSpace(request.ControllerName)
            ? "Room paired with a controller."
            : "Room paired with " + request.ControllerName + ".";
        // The saved token goes back to the controller along with a current health snapshot.
        return new RoomAgentPairingResult(true, "Room paired.", _settings.RoomAgentAccessToken, CreateRoomAgentHealth());
    }

    /// <summary>
    /// Listens for 2.5 seconds, merges each reply into the known rooms, and saves the list even
    /// when nothing was found.
    /// </summary>
    private async Task DiscoverRoomsAsync()
    {
        try
        {
            RoomControlStatus = "Discovering rooms on the local network...";
            var rooms = await _roomAgentDiscoveryClient.DiscoverAsync(TimeSpan.FromSeconds(2.5));
            foreach (var room in rooms)
                MergeControlRoom(room);

            await SaveKnownControlRoomsAsync();
            // The plural follows the count, e.g. 1 gives "Discovered 1 room." and 3 gives
            // "Discovered 3 rooms."
            RoomControlStatus = rooms.Count == 0
                ? "No rooms discovered. Try manual IP/hostname add if the network blocks UDP broadcast."
                : $"Discovered {rooms.Count} room{(rooms.Count == 1 ? string.Empty : "s")}.";
        }
        catch (Exception ex)
        {
            RoomControlStatus = "Discovery failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The health request must succeed before MergeControlRoom runs, so an endpoint that does not
    /// answer adds nothing. A room that answers is marked saved, selected and written to the stored
    /// list.
    /// </summary>
    private async Task AddManualRoomAsync()
    {
        if (string.IsNullOrWhiteSpace(ManualRoomHost))
        {
            RoomControlStatus = "Enter a room IP address or hostname first.";
            return;
        }

        try
        {
            RoomControlStatus = "Checking room endpoint...";
            var endpoint = BuildManualRoomEndpoint();
            var health = await _roomAgentControlClient.GetHealthAsync(endpoint);
            var room = MergeControlRoom(health, endpoint);
            room.IsSaved = true;
            SelectedControlRoom = room;
            await SaveKnownControlRoomsAsync();
            RoomControlStatus = $"Added {room.RoomName} at {room.HttpEndpoint}.";
        }
        catch (Exception ex)
        {
            RoomControlStatus = "Manual add failed: " + ex.Message;
        }
    }
}

/*
 * Reads and writes application settings as indented JSON at a single file path, which defaults to
 * a per-user application data location. LoadAsync deserializes the file if it exists. It then
 * fills in missing or out-of-range values from a fresh AppSettings, generates room agent
 * identifiers when they are absent, creates the transcript and model folders, and may take the
 * update feed URL from a text file next to the executable. If the JSON cannot be parsed, the file
 * is moved to a timestamped backup and defaults are returned; other I/O failures return defaults
 * and leave the file where it is. SaveAsync writes to a temporary file first and then copies it
 * over the settings file.
 */
using System.Text.Json;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Storage.Settings;

public sealed class JsonSettingsService : ISettingsService
{
    /// <summary>
    /// Load and save share this one options instance, so both read and write JSON the same way and
    /// saved files are indented.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _settingsPath;

    public JsonSettingsService()
        : this(GetDefaultSettingsPath())
    {
    }

    public JsonSettingsService(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A null result means no settings file exists, which is treated as a first run with
        // defaults.
        var loadPath = ResolveLoadPath();
        if (loadPath is null)
        {
            var defaults = new AppSettings();
            ApplyBundledUpdateFeed(defaults);
            return defaults;
        }

        try
        {
            await using var stream = File.OpenRead(loadPath);
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken);
            // A file containing the JSON literal null deserializes to null, and
            // NormalizeLoadedSettings replaces that with a fresh AppSettings.
            settings = NormalizeLoadedSettings(settings);
            ApplyBundledUpdateFeed(settings);
            return settings;
        }
        catch (JsonException)
        {
            // The broken file is moved aside so its contents are kept, and the next load finds no
            // file and starts from defaults.
            BackupBrokenSettingsFile(loadPath);
            var defaults = new AppSettings();
            ApplyBundledUpdateFeed(defaults);
            return defaults;
        }
        catch (IOException)
        {
            var defaults = new AppSettings();
            ApplyBundledUpdateFeed(defaults);
            return defaults;
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The settings are serialized completely into the .tmp file before the real file is
        // touched, so a failure during serialization leaves the previous settings file unchanged.
        var tempPath = _settingsPath + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
        }

        File.Copy(tempPath, _settingsPath, overwrite: true);
        File.Delete(tempPath);
    }

    private string? ResolveLoadPath()
    {
        if (File.Exists(_settingsPath))
        {
            return _settingsPath;
        }

        return null;
    }

    private void BackupBrokenSettingsFile(string settingsPath)
    {
        try
        {
            // The backup name adds a local timestamp down to the second. Move with overwrite false
            // throws if that name already exists, and the catch below then leaves the broken file
            // where it is.
            var backupPath = $"{settingsPath}.bad-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
            File.Move(settingsPath, backupPath, overwrite: false);
        }
        catch
        {
            // Startup should continue with defaults even if the bad file cannot be moved.
        }
    }

    private static void ApplyBundledUpdateFeed(AppSettings settings)
    {
        // Normalization also runs here so that the defaults-only paths get room agent identifiers
        // and folder paths before the folders are created.
        NormalizeLoadedSettings(settings);
        EnsureDefaultFolders(settings);

        // A feed URL already present in the settings, whether stored or a default, takes
        // precedence over the bundled file.
        if (!string.IsNullOrWhiteSpace(settings.UpdateFeedUrl))
        {
            return;
        }

        var feedFile = Path.Combine(AppContext.BaseDirectory, "update-feed.txt");
        if (!File.Exists(feedFile))
        {
            return;
        }

        // Trimming keeps a trailing newline out of the URL, and a blank file leaves the setting
        // unchanged.
        var feedUrl = File.ReadAllText(feedFile).Trim();
        if (!string.IsNullOrWhiteSpace(feedUrl))
        {
            settings.UpdateFeedUrl = feedUrl;
        }
    }

    private static void EnsureDefaultFolders(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(settings.TranscriptRootFolder);
            Directory.CreateDirectory(settings.ModelRootFolder);
            Directory.CreateDirectory(Path.Combine(settings.ModelRootFolder, "SpeechToText"));
            Directory.CreateDirectory(Path.Combine(settings.ModelRootFolder, "Translation"));
        }
        catch (IOException)
        {
            // A folder on a drive that is not there now is created again when it is used, so
            // the stored settings are kept rather than taken for a failed load.
        }
    }

    private static AppSettings NormalizeLoadedSettings(AppSettings? settings)
    {
        // Each value checked below is taken from a fresh AppSettings when it is null or blank, and
        // the same object is changed in place and returned.
        settings ??= new AppSettings();
        var defaults = new AppSettings();
        settings.Branding ??= defaults.Branding;
        settings.CaptionLayout ??= defaults.CaptionLayout;
        settings.ProfanityList ??= defaults.ProfanityList;
        settings.WhitelistTerms ??= defaults.WhitelistTerms;
        settings.KnownRoomAgents ??= defaults.KnownRoomAgents;

        if (string.IsNullOrWhiteSpace(settings.TranscriptRootFolder))
        {
            settings.TranscriptRootFolder = defaults.TranscriptRootFolder;
        }

        if (string.IsNullOrWhiteSpace(settings.ModelRootFolder))
        {
            settings.ModelRootFolder = defaults.ModelRootFolder;
        }

        if (string.IsNullOrWhiteSpace(settings.UpdateFeedUrl))
        {
            settings.UpdateFeedUrl = defaults.UpdateFeedUrl;
        }

        if (string.IsNullOrWhiteSpace(settings.CudaRuntimeManifestUrl))
        {
            settings.CudaRuntimeManifestUrl = defaults.CudaRuntimeManifestUrl;
        }

        if (string.IsNullOrWhiteSpace(settings.LicenseServerUrl))
        {
            settings.LicenseServerUrl = defaults.LicenseServerUrl;
        }

        // A grace period of zero or fewer days falls back to the default.
        if (settings.LicenseOfflineGraceDays <= 0)
        {
            settings.LicenseOfflineGraceDays = defaults.LicenseOfflineGraceDays;
        }

        if (string.IsNullOrWhiteSpace(settings.RoomAgentBindAddress))
        {
            settings.RoomAgentBindAddress = defaults.RoomAgentBindAddress;
        }

        // Only ports 1024 through 65535 are kept; for example, 80 or 70000 is replaced by the
        // default.
        if (settings.RoomAgentPort is < 1024 or > 65535)
        {
            settings.RoomAgentPort = defaults.RoomAgentPort;
        }

        // The identifier and access token are generated per install instead of taken from
        // defaults. LoadAsync never writes them back, so they persist only once SaveAsync stores
        // the settings.
        if (string.IsNullOrWhiteSpace(settings.RoomAgentId))
        {
            settings.RoomAgentId = GenerateRoomAgentToken();
        }

        if (string.IsNullOrWhiteSpace(settings.RoomAgentAccessToken))
        {
            settings.RoomAgentAccessToken = GenerateRoomAgentToken();
        }

        if (string.IsNullOrWhiteSpace(settings.RoomAgentRoomName))
        {
            settings.RoomAgentRoomName = defaults.RoomAgentRoomName;
        }

        return settings;
    }

    public static string GenerateRoomAgentToken()
    {
        // 24 bytes from the cryptographic random generator become 48 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }

    public static string GetDefaultSettingsPath()
    {
        // The path sits under the current user's roaming application data folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELRENO",
            "EventLiveCaptions",
            "settings.json");
    }
}

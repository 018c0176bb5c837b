/*
 * Holds the application's user-adjustable configuration as mutable properties, each starting from
 * the value in its initializer. Nullable members without an initializer start as null. Folder
 * defaults are built with Environment.GetFolderPath when each instance is constructed: transcripts
 * go under the user's documents folder and models under local application data. The public
 * constants expose default endpoints to other code, but nothing in this class copies them into
 * UpdateFeedUrl, CudaRuntimeManifestUrl or LicenseServerUrl.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class AppSettings
{
    public const string DefaultUpdateFeedUrl = "https://updates.vendor.example/win";
    public const string DefaultLicenseServerUrl = "https://licensing.vendor.example";
    /// <summary>
    /// Built by compile-time concatenation of DefaultUpdateFeedUrl and a fixed path, so changing
    /// the feed constant also moves this default manifest location.
    /// </summary>
    public const string DefaultCudaRuntimeManifestUrl = DefaultUpdateFeedUrl + "/runtimes/runtime-manifest.json";

    public string? AppTheme { get; set; }
    public BrandingSettings? Branding { get; set; }
    /// <summary>Root folder for transcript files.</summary>
    public string? TranscriptRootFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Event Live Captions");

    public string? SelectedAudioDeviceId { get; set; }
    public string? SelectedTranscriptionProvider { get; set; }
    public string? SelectedSpeechModelId { get; set; }
    public string? SelectedSpeechModelPath { get; set; }

    /// <summary>
    /// Starts as the literal "auto" rather than a language code, unlike TargetLanguage, which
    /// starts as "en".
    /// </summary>
    public string SourceLanguage { get; set; } = "auto";
    public bool WhisperTranslateToEnglish { get; set; }

    public bool TranslationEnabled { get; set; }
    public string? TranslationProvider { get; set; }
    public string? SelectedTranslationModelId { get; set; }
    public string? SelectedTranslationModelPath { get; set; }
    public string TargetLanguage { get; set; } = "en";
    public bool LanguageSettingsLocked { get; set; }

    public string? SelectedOutputMonitorId { get; set; }

    /// <summary>
    /// Initialized with a new instance, so a freshly constructed AppSettings never has a null
    /// layout unless one is assigned later.
    /// </summary>
    public CaptionLayoutSettings CaptionLayout { get; set; } = new();

    public double AudioMeterGainDb { get; set; }
    public bool LeftPanelCollapsed { get; set; }
    public bool RightPanelCollapsed { get; set; }
    public bool MenusLockedWhenCollapsed { get; set; }

    public bool ProfanityFilterEnabled { get; set; }
    public ProfanityReplacementMode ProfanityReplacementMode { get; set; } = ProfanityReplacementMode.Asterisks;
    /// <summary>
    /// Default replacement text for filtered words; ProfanityReplacementMode starts as Asterisks.
    /// </summary>
    public string ProfanityCustomReplacement { get; set; } = "[filtered]";
    public bool SaveFilteredTextToTranscript { get; set; }

    public bool ShowGlossaryTerms { get; set; }
    public bool ConfirmBeforeClearScreen { get; set; } = true;

    public bool CheckForUpdatesOnStartup { get; set; } = true;
    public bool PromptForCudaRuntimeOnNvidiaGpu { get; set; } = true;
    public bool AutoDownloadCudaRuntimeOnNvidiaGpu { get; set; }
    public bool CudaRuntimePromptDismissed { get; set; }
    /// <summary>
    /// Stays null until assigned; DateTimeOffset keeps its own offset, so the UTC in the name is
    /// not enforced by the type.
    /// </summary>
    public DateTimeOffset? CudaRuntimeLastPromptedAtUtc { get; set; }

    public bool RoomAgentEnabled { get; set; }
    public string? RoomAgentBindAddress { get; set; }
    /// <summary>
    /// Plain int with no range check here; any value outside 1 to 65535 is accepted by this
    /// property.
    /// </summary>
    public int RoomAgentPort { get; set; } = 8765;
    public string? RoomAgentId { get; set; }
    public string? RoomAgentAccessToken { get; set; }
    public string? RoomAgentRoomName { get; set; }
    public string? RoomAgentVenueName { get; set; }
    public string? RoomAgentAreaName { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can add entries without creating the list first.
    /// </summary>
    public List<KnownRoomAgentSettings> KnownRoomAgents { get; set; } = [];

    public string? UpdateFeedUrl { get; set; }
    public string? CudaRuntimeManifestUrl { get; set; }

    public string? LicenseServerUrl { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseMachineId { get; set; }
    public string? LicenseStatus { get; set; }
    public DateTimeOffset? LicenseActivatedAtUtc { get; set; }
    public DateTimeOffset? LicenseLastValidatedAtUtc { get; set; }
    public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
    /// <summary>
    /// Defaults to 7 days; zero or negative values are not rejected by this class.
    /// </summary>
    public int LicenseOfflineGraceDays { get; set; } = 7;

    /// <summary>
    /// The initializer runs for each instance, so every AppSettings gets its own list and changing
    /// one does not change another's.
    /// </summary>
    public List<string> ProfanityList { get; set; } =
    [
        "damn",
        "hell",
        "shit",
        "fuck",
        "bitch",
        "ass"
    ];

    /// <summary>
    /// Starts as an empty list, so no terms are exempt until some are added.
    /// </summary>
    public List<string> WhitelistTerms { get; set; } = [];

    /// <summary>
    /// Models are large downloads, so they live in local app data rather than a roaming folder.
    /// </summary>
    public string? ModelRootFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EventLiveCaptions",
        "Models");
}

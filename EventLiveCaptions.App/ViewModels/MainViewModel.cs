/*
 * Holds the bindable state of the main captioning window and connects it to the injected audio,
 * transcription, translation, output, settings and storage services. The constructor stores the
 * services, builds the VU meter segments, creates every command, and then subscribes to device and
 * provider events. Property setters use the bool that SetProperty returns, so follow-up work runs
 * only on a real change. That work includes re-raising derived properties, writing the chosen
 * device or monitor id into the shared settings object, moving an open output window, and
 * preloading a Whisper model. The refresh and apply guard flags turn these side effects off while
 * lists are rebuilt or settings are applied in bulk.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using Microsoft.Win32;

namespace EventLiveCaptions.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IRoomAgentController, IDisposable
{
    /// <summary>
    /// Upper bounds for the caption display. History may show more lines than the live area (24
    /// against 16) but gets a smaller maximum font (180 against 220).
    /// </summary>
    private const int VuMeterSegmentCount = 52;
    private const int MaxVisibleLineCount = 16;
    private const int MaxHistoryLineCount = 24;
    private const double MaxLiveFontSize = 220;
    private const double MaxHistoryFontSize = 180;
    /// <summary>
    /// These labels are both the values shown in the history-flow picker and the values compared
    /// against in code, so renaming one changes both.
    /// </summary>
    private const string HistoryNewestAtBottom = "Newest at bottom";
    private const string HistoryNewestAtTop = "Newest at top";
    /// <summary>
    /// The theme labels work like the history-flow labels: they fill the BrandThemeModes picker and
    /// also give _brandThemeMode its default, so the shown text and the stored value are the same
    /// string.
    /// </summary>
    private const string BrandThemeDark = "Dark";
    private const string BrandThemeLight = "Light";
    private const string BrandThemeSystem = "Follow system";
    /// <summary>
    /// These ids pick the default realtime Whisper model: the English-only build when speech is
    /// English, the multilingual build otherwise.
    /// </summary>
    private const string PreferredRealtimeEnglishSpeechModelId = "whisper-ggml-base.en-q5_1";
    private const string PreferredRealtimeMultilingualSpeechModelId = "whisper-ggml-base-q5_1";

    /// <summary>
    /// Every service is readonly and assigned exactly once in the constructor, so the view model
    /// keeps the same instances for its whole life.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly ITranscriptStorageService _transcriptStorage;
    private readonly ICaptionSessionService _captionSession;
    private readonly ITextFilterService _textFilter;
    private readonly IAudioCaptureService _audioCapture;
    private readonly ILocalModelService _localModelService;
    private readonly ITranscriptionProvider _mockTranscriptionProvider;
    private readonly ITranscriptionProvider _localWhisperProvider;
    private readonly ITranslationProvider _translationProvider;
    private readonly IOutputDisplayService _outputDisplay;
    /// <summary>
    /// The captured dispatcher belongs to the thread that built the view model, and RunOnUi
    /// marshals event callbacks onto it.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Serializes caption start and stop so overlapping commands cannot start or tear down a
    /// session twice.
    /// </summary>
    private readonly SemaphoreSlim _captionLifecycleLock = new(1, 1);
    /// <summary>
    /// Serializes live audio-input switches so rapid device changes apply one at a time.
    /// </summary>
    private readonly SemaphoreSlim _audioSwitchLock = new(1, 1);
    /// <summary>
    /// Keeps only one realtime model download running at once.
    /// </summary>
    private readonly SemaphoreSlim _realtimeModelDownloadLock = new(1, 1);
    /// <summary>
    /// These helpers are created here instead of being injected, so each view model owns its own
    /// license, CUDA download and room agent clients and host.
    /// </summary>
    private readonly LicenseClient _licenseClient = new();
    private readonly CudaRuntimeDownloadService _cudaRuntimeDownloadService = new();
    private readonly RoomAgentHost _roomAgentHost = new();
    private readonly RoomAgentDiscoveryClient _roomAgentDiscoveryClient = new();
    private readonly RoomAgentControlClient _roomAgentControlClient = new();
    /// <summary>
    /// The machine id is read once at construction and reused for the lifetime of the view model.
    /// </summary>
    private readonly string _machineId = MachineIdService.GetMachineId();
    /// <summary>
    /// Starts as a default settings object. The device and monitor setters write their selected ids
    /// straight into it whenever the user changes a pick.
    /// </summary>
    private AppSettings _settings = new();
    private GraphicsHardwareInfo _graphicsHardwareInfo = new(false, string.Empty);
    /// <summary>
    /// The default provider text must match an entry in TranscriptionProviders for the picker to
    /// show it as selected. The preload check in the setter compares it case-insensitively.
    /// </summary>
    private string _selectedTranscriptionProvider = "Local Whisper";
    /// <summary>
    /// Auto is the first entry in LanguageOptions, so source-language detection is the starting
    /// choice.
    /// </summary>
    private string _sourceLanguage = "Auto";
    private string _targetLanguage = "Spanish";
    /// <summary>
    /// These status strings are the initial text shown until a service or command reports something
    /// else.
    /// </summary>
    private string _sessionStatus = "Ready";
    private string _audioStatus = "Audio idle";
    private string _sttStatus = "STT idle";
    private string _translationStatus = "English output";
    private string _outputStatus = "Output closed";
    private string _saveStatus = "Not saved yet";
    private string _liveCaptionText = string.Empty;
    private string _visibleOutputText = string.Empty;
    private string _historyOutputText = string.Empty;
    private string _liveOutputText = string.Empty;
    private string _profanityListText = string.Empty;
    private string _whitelistText = string.Empty;
    /// <summary>
    /// Default sizes sit well inside the limits above. The live font is 54 of a possible 220, live
    /// lines are 3 of 16, and history is 2 lines at 32 against limits of 24 and 180.
    /// </summary>
    private double _outputFontSize = 54;
    private int _visibleLineCount = 3;
    /// <summary>
    /// The default layout text matches the first entry of OutputLayoutModes.
    /// </summary>
    private string _selectedOutputLayout = "Live lower third + history";
    private int _historyLineCount = 2;
    private double _historyFontSize = 32;
    private string _captionAlignment = "Center";
    private string _transcriptRootFolder = string.Empty;
    private string _downloadStatus = "Models are local-only.";
    private string _speechModelStatus = "Speech models load from the local Whisper catalog.";
    private string _cudaRuntimeStatus = "CUDA runtime status not checked.";
    private string _translationModelStatus = "Local translation engine is pending.";
    private string _updateFeedUrl = string.Empty;
    private bool _promptForCudaRuntimeOnNvidiaGpu = true;
    private string _graphicsHardwareStatus = "GPU not checked yet.";
    private string _updateStatus = "Updates not checked.";
    /// <summary>
    /// The agent listens on the IPv4 any-address. The manual room port defaults to the same number
    /// as the agent port, so a manually added room targets the default agent port unless changed.
    /// </summary>
    private string _roomAgentBindAddress = "0.0.0.0";
    private int _roomAgentPort = 52717;
    private string _roomAgentId = string.Empty;
    private string _roomAgentAccessToken = string.Empty;
    /// <summary>
    /// The room name defaults to the computer's name, so each machine announces a distinct name
    /// without configuration.
    /// </summary>
    private string _roomAgentRoomName = Environment.MachineName;
    private string _roomAgentVenueName = string.Empty;
    private string _roomAgentAreaName = string.Empty;
    private string _roomAgentStatus = "Room Agent stopped.";
    private string _roomAgentPairingPin = "Pairing inactive";
    private string _roomAgentPairingStatus = "Pairing inactive.";
    private string _roomControlStatus = "Room discovery not run yet.";
    private string _manualRoomHost = string.Empty;
    private int _manualRoomPort = 52717;
    private string _roomPairingPin = string.Empty;
    private bool _languageSettingsLocked = true;
    /// <summary>
    /// Draft captions awaiting confirmation; the revision counters below let stale updates be told
    /// apart from the latest.
    /// </summary>
    private readonly List<PendingDraftCaption> _pendingDraftCaptions = [];
    /// <summary>
    /// The live panel's default share of the output area is 32 percent.
    /// </summary>
    private double _livePanelPercent = 32;
    private bool _showLiveCaptionsOnOutput = true;
    private string _historyFlowMode = HistoryNewestAtBottom;
    /// <summary>
    /// Colors are WPF hex strings. The eight-digit ones put an alpha byte first (#AARRGGBB): the
    /// live background CC is about 80 percent opaque and the history background 66 about 40
    /// percent. Both reuse a dark base color.
    /// </summary>
    private string _outputBackgroundColor = "#14191B";
    private string _liveTextColor = "#FFFFFF";
    private string _historyTextColor = "#F5F5F5";
    private string _dividerColor = "#C9A961";
    private string _streamTextColor = "#D4B670";
    private string _liveBackgroundColor = "#CC14191B";
    private string _historyBackgroundColor = "#6620282B";
    private string _testLiveText = "Test live caption lower third";
    /// <summary>
    /// The sample history text is two lines joined with the platform newline, so previewing it
    /// exercises multi-line history layout.
    /// </summary>
    private string _testHistoryText = "Welcome to Event Live Captions." + Environment.NewLine + "Previous caption line";
    private string _qrPanelSide = "Right";
    /// <summary>
    /// The QR panel defaults to 18 percent of the width, with its content centred vertically at 50
    /// percent.
    /// </summary>
    private double _qrPanelWidthPercent = 18;
    private string _qrCodeImagePath = string.Empty;
    private string _qrCodeLink = string.Empty;
    private string _qrInstructions = "Scan for live captions";
    private double _qrContentVerticalPercent = 50;
    private bool _profanityFilterEnabled = true;
    private string _selectedProfanityReplacement = "Show asterisks";
    private string _brandName = "ELC";
    private string _brandSubtitle = "Event Live Captions";
    private string _brandLogoPath = string.Empty;
    private string _brandThemeMode = BrandThemeDark;
    /// <summary>
    /// The default brand palette reuses the output colors. The background matches the output
    /// background, the accent matches the divider, and the secondary accent matches the stream text
    /// color.
    /// </summary>
    private string _brandBackgroundColor = "#14191B";
    private string _brandHeaderColor = "#1C2326";
    private string _brandPanelColor = "#20282B";
    private string _brandPanelAltColor = "#293644";
    private string _brandTextColor = "#FFFFFF";
    private string _brandMutedTextColor = "#F5F5F5";
    private string _brandAccentColor = "#C9A961";
    private string _brandSecondaryAccentColor = "#D4B670";
    private string _licenseServerUrl = "https://licensing.example";
    private string _licenseKey = string.Empty;
    private string _licenseStatusText = "License not activated.";
    private string _licenseLastCheckedText = "Not checked yet.";
    private string _licenseExpiresText = "No expiration saved.";
    /// <summary>
    /// These selections stay null until a value is picked or assigned. Setters that persist an id
    /// turn null into an empty string.
    /// </summary>
    private ITranscriptionProvider? _activeTranscriptionProvider;
    private AudioInputDevice? _selectedAudioDevice;
    private MonitorInfo? _selectedMonitor;
    private LocalModelOption? _selectedSpeechModel;
    private LocalModelOption? _selectedTranslationModel;
    private bool _translationEnabled;
    /// <summary>
    /// The meter values start at zero, so the meter reads silent before any audio-level event
    /// arrives.
    /// </summary>
    private double _audioLevelPercent;
    private bool _isCaptioning;
    private double _audioRmsPercent;
    private double _audioMeterGainDb;
    private CaptionDisplayMode _displayMode;
    private bool _checkForUpdatesOnStartup;
    private bool _autoDownloadCudaRuntimeOnNvidiaGpu;
    private bool _roomAgentEnabled;
    /// <summary>
    /// Null means no pairing expiry is recorded.
    /// </summary>
    private DateTimeOffset? _roomAgentPairingExpiresAtUtc;
    private ControlRoomViewModel? _selectedControlRoom;
    private bool _whisperTranslateToEnglish;
    private bool _leftPanelCollapsed;
    private bool _rightPanelCollapsed;
    private bool _menusLockedWhenCollapsed;
    private int _liveCaptionRevision;
    private int _pendingDraftRevision;
    private bool _showTestLiveText;
    private bool _showTestHistoryText;
    private bool _qrPanelEnabled;
    /// <summary>
    /// Guard flags: while set, property setters skip side effects such as persisting, moving output
    /// or preloading models.
    /// </summary>
    private bool _isStoppingCaptions;
    private bool _isRefreshingAudioDevices;
    private bool _isRefreshingMonitors;
    private bool _isApplyingSettings;

    /// <summary>
    /// The collections are get-only, so a binding attached to one keeps the same instance for the
    /// view model's lifetime and only sees its contents change.
    /// </summary>
    public ObservableCollection<AudioInputDevice> AudioDevices { get; } = [];
    public ObservableCollection<MonitorInfo> Monitors { get; } = [];
    public ObservableCollection<LocalModelOption> SpeechModels { get; } = [];
    public ObservableCollection<LocalModelOption> TranslationModels { get; } = [];
    public ObservableCollection<CaptionLineViewModel> CaptionHistory { get; } = [];
    public ObservableCollection<string> HistoryOutputLines { get; } = [];
    public ObservableCollection<VuMeterSegment> VuMeterSegments { get; } = [];
    public ObservableCollection<ControlRoomViewModel> ControlRooms { get; } = [];
    /// <summary>
    /// The provider names are matched as text. The Local Whisper entry is the string the provider
    /// setter compares against to decide on a preload.
    /// </summary>
    public ObservableCollection<string> TranscriptionProviders { get; } =
    [
        "Mock",
        "Local Whisper"
    ];

    /// <summary>
    /// Auto is kept first so it lines up with the default source language.
    /// </summary>
    public ObservableCollection<string> LanguageOptions { get; } =
    [
        "Auto",
        "English",
        "Spanish",
        "French",
        "Portuguese",
        "German"
    ];

    /// <summary>
    /// The first entry equals the default value of _selectedOutputLayout.
    /// </summary>
    public ObservableCollection<string> OutputLayoutModes { get; } =
    [
        "Live lower third + history",
        "Stacked captions"
    ];

    /// <summary>
    /// The history-flow entries are built from the constants, so the picker values and the
    /// comparison strings cannot drift apart.
    /// </summary>
    public ObservableCollection<string> HistoryFlowModes { get; } =
    [
        HistoryNewestAtBottom,
        HistoryNewestAtTop
    ];

    public ObservableCollection<string> QrPanelSides { get; } =
    [
        "Right",
        "Left"
    ];

    /// <summary>
    /// The alignment options are plain text. The default Center is one of them.
    /// </summary>
    public ObservableCollection<string> CaptionAlignments { get; } =
    [
        "Left",
        "Center",
        "Right"
    ];

    public ObservableCollection<string> BrandThemeModes { get; } =
    [
        BrandThemeDark,
        BrandThemeLight,
        BrandThemeSystem
    ];

    /// <summary>
    /// The first entry equals the default value of _selectedProfanityReplacement.
    /// </summary>
    public ObservableCollection<string> ProfanityReplacementOptions { get; } =
    [
        "Show asterisks",
        "Remove word completely"
    ];

    /// <summary>
    /// Only FinalExpanded is offered as a display mode.
    /// </summary>
    public ObservableCollection<CaptionDisplayMode> DisplayModes { get; } =
    [
        CaptionDisplayMode.FinalExpanded,
    ];

    /// <summary>
    /// Both transcription providers come in as the same interface type, so the caller must pass
    /// them in this order: the mock provider first, then the local Whisper one.
    /// </summary>
    public MainViewModel(
        ISettingsService settingsService,
        ITranscriptStorageService transcriptStorage,
        ICaptionSessionService captionSession,
        ITextFilterService textFilter,
        IAudioCaptureService audioCapture,
        ILocalModelService localModelService,
        ITranscriptionProvider mockTranscriptionProvider,
        ITranscriptionProvider localWhisperProvider,
        ITranslationProvider translationProvider,
        IOutputDisplayService outputDisplay,
        Dispatcher dispatcher)
    {
        _settingsService = settingsService;
        _transcriptStorage = transcriptStorage;
        _captionSession = captionSession;
        _textFilter = textFilter;
        _audioCapture = audioCapture;
        _localModelService = localModelService;
        _mockTranscriptionProvider = mockTranscriptionProvider;
        _localWhisperProvider = localWhisperProvider;
        _translationProvider = translationProvider;
        _outputDisplay = outputDisplay;
        _dispatcher = dispatcher;
        // The VU segments are built before any event subscription, so they already exist when the
        // first audio-level change triggers UpdateVuMeterSegments.
        InitializeVuMeterSegments();

        // A RelayCommand is always enabled. An AsyncRelayCommand built without a predicate is also
        // always enabled, because CanExecute falls back to true.
        RefreshDevicesCommand = new AsyncRelayCommand(RefreshDevicesAsync);
        RefreshDisplaysCommand = new RelayCommand(RefreshMonitors);
        // Start and Stop are mutually enabled by IsCaptioning, so only one of them is available at
        // a time.
        StartCaptionsCommand = new AsyncRelayCommand(StartCaptionsAsync, () => !IsCaptioning);
        // AsyncRelayCommand raises CanExecuteChanged only from RaiseCanExecuteChanged, so this
        // pair updates its enabled state in the UI only when that method is called on it.
        StopCaptionsCommand = new AsyncRelayCommand(StopCaptionsAsync, () => IsCaptioning);
        ClearScreenCommand = new AsyncRelayCommand(ClearScreenAsync);
        SaveSessionCommand = new AsyncRelayCommand(SaveSessionAsync);
        OpenOutputCommand = new RelayCommand(OpenOutput);
        SendToOutputCommand = new RelayCommand(SendToOutput);
        ToggleLeftPanelCommand = new RelayCommand(ToggleLeftPanel);
        ToggleRightPanelCommand = new RelayCommand(ToggleRightPanel);
        UnlockCollapsedMenusCommand = new RelayCommand(UnlockCollapsedMenus);
        BrowseTranscriptFolderCommand = new RelayCommand(BrowseTranscriptFolder);
        OpenTranscriptFolderCommand = new RelayCommand(OpenTranscriptFolder);
        BrowseQrImageCommand = new RelayCommand(BrowseQrImage);
        ClearQrImageCommand = new RelayCommand(ClearQrImage);
        BrowseBrandLogoCommand = new RelayCommand(BrowseBrandLogo);
        ClearBrandLogoCommand = new RelayCommand(ClearBrandLogo);
        SaveBrandingFileCommand = new AsyncRelayCommand(SaveBrandingFileAsync);
        LoadBrandingFileCommand = new AsyncRelayCommand(LoadBrandingFileAsync);
        SaveConfigFileCommand = new AsyncRelayCommand(SaveConfigFileAsync);
        LoadConfigFileCommand = new AsyncRelayCommand(LoadConfigFileAsync);
        DownloadSpeechModelCommand = new AsyncRelayCommand(DownloadSpeechModelAsync);
        DownloadCudaRuntimeCommand = new AsyncRelayCommand(DownloadCudaRuntimeAsync);
        // Checking the CUDA runtime is wrapped in a synchronous RelayCommand, unlike the download
        // next to it, so the check runs to completion on the calling thread.
        CheckCudaRuntimeCommand = new RelayCommand(RefreshCudaRuntimeStatus);
        DownloadTranslationModelCommand = new AsyncRelayCommand(DownloadTranslationModelAsync);
        CheckForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
        StartRoomAgentCommand = new AsyncRelayCommand(StartRoomAgentAsync);
        StopRoomAgentCommand = new AsyncRelayCommand(StopRoomAgentAsync);
        RegenerateRoomAgentTokenCommand = new RelayCommand(RegenerateRoomAgentToken);
        StartRoomAgentPairingCommand = new RelayCommand(StartRoomAgentPairing);
        StopRoomAgentPairingCommand = new RelayCommand(StopRoomAgentPairing);
        DiscoverRoomsCommand = new AsyncRelayCommand(DiscoverRoomsAsync);
        AddManualRoomCommand = new AsyncRelayCommand(AddManualRoomAsync);
        PairSelectedRoomCommand = new AsyncRelayCommand(PairSelectedRoomAsync);
        RefreshSelectedRoomCommand = new AsyncRelayCommand(RefreshSelectedRoomAsync);
        // Remote room actions reuse one sender and differ only by the command string sent to the
        // selected room.
        StartSelectedRoomCommand = new AsyncRelayCommand(() => SendSelectedRoomCommandAsync("start-captions"));
        StopSelectedRoomCommand = new AsyncRelayCommand(() => SendSelectedRoomCommandAsync("stop-captions"));
        ClearSelectedRoomCommand = new AsyncRelayCommand(() => SendSelectedRoomCommandAsync("clear-screen"));
        RemoveSelectedRoomCommand = new RelayCommand(RemoveSelectedRoom);
        ActivateLicenseCommand = new AsyncRelayCommand(ActivateLicenseAsync);
        ValidateLicenseCommand = new AsyncRelayCommand(ValidateLicenseAsync);
        PasteLicenseKeyCommand = new RelayCommand(PasteLicenseKeyFromClipboard);
        ClearLicenseCommand = new AsyncRelayCommand(ClearLicenseAsync);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync);
        // Device and provider events arrive off the UI thread, so status updates are marshalled
        // through RunOnUi before touching bound properties.
        _audioCapture.AudioLevelChanged += OnAudioLevelChanged;
        _audioCapture.AudioBufferAvailable += OnAudioBufferAvailable;
        // The audio service's status text is shown unchanged, while a disconnect replaces it with
        // a fixed message.
        _audioCapture.StatusChanged += (_, args) => RunOnUi(() => AudioStatus = args.Status);
        _audioCapture.DeviceDisconnected += (_, _) => RunOnUi(() => AudioStatus = "Audio device disconnected.");
        // Both providers are hooked up front, so switching providers later needs no
        // re-subscription.
        HookProvider(_mockTranscriptionProvider);
        HookProvider(_localWhisperProvider);
        // Translation status is forwarded the same way as the audio status, through RunOnUi.
        _translationProvider.StatusChanged += (_, args) => RunOnUi(() => TranslationStatus = args.Status);
    }

    /// <summary>
    /// Every command property is get-only and set once in the constructor, so a view can bind to it
    /// without ever seeing it replaced.
    /// </summary>
    public AsyncRelayCommand RefreshDevicesCommand { get; }
    public RelayCommand RefreshDisplaysCommand { get; }
    public AsyncRelayCommand StartCaptionsCommand { get; }
    public AsyncRelayCommand StopCaptionsCommand { get; }
    public AsyncRelayCommand ClearScreenCommand { get; }
    public AsyncRelayCommand SaveSessionCommand { get; }
    public RelayCommand OpenOutputCommand { get; }
    public RelayCommand SendToOutputCommand { get; }
    public RelayCommand ToggleLeftPanelCommand { get; }
    public RelayCommand ToggleRightPanelCommand { get; }
    public RelayCommand UnlockCollapsedMenusCommand { get; }
    public RelayCommand BrowseTranscriptFolderCommand { get; }
    public RelayCommand OpenTranscriptFolderCommand { get; }
    public RelayCommand BrowseQrImageCommand { get; }
    public RelayCommand ClearQrImageCommand { get; }
    public RelayCommand BrowseBrandLogoCommand { get; }
    public RelayCommand ClearBrandLogoCommand { get; }
    public AsyncRelayCommand SaveBrandingFileCommand { get; }
    public AsyncRelayCommand LoadBrandingFileCommand { get; }
    public AsyncRelayCommand SaveConfigFileCommand { get; }
    public AsyncRelayCommand LoadConfigFileCommand { get; }
    public AsyncRelayCommand DownloadSpeechModelCommand { get; }
    public AsyncRelayCommand DownloadCudaRuntimeCommand { get; }
    public RelayCommand CheckCudaRuntimeCommand { get; }
    public AsyncRelayCommand DownloadTranslationModelCommand { get; }
    public AsyncRelayCommand CheckForUpdatesCommand { get; }
    public AsyncRelayCommand StartRoomAgentCommand { get; }
    public AsyncRelayCommand StopRoomAgentCommand { get; }
    public RelayCommand RegenerateRoomAgentTokenCommand { get; }
    public RelayCommand StartRoomAgentPairingCommand { get; }
    public RelayCommand StopRoomAgentPairingCommand { get; }
    public AsyncRelayCommand DiscoverRoomsCommand { get; }
    public AsyncRelayCommand AddManualRoomCommand { get; }
    public AsyncRelayCommand PairSelectedRoomCommand { get; }
    public AsyncRelayCommand RefreshSelectedRoomCommand { get; }
    public AsyncRelayCommand StartSelectedRoomCommand { get; }
    public AsyncRelayCommand StopSelectedRoomCommand { get; }
    public AsyncRelayCommand ClearSelectedRoomCommand { get; }
    public RelayCommand RemoveSelectedRoomCommand { get; }
    public AsyncRelayCommand ActivateLicenseCommand { get; }
    public AsyncRelayCommand ValidateLicenseCommand { get; }
    public RelayCommand PasteLicenseKeyCommand { get; }
    public AsyncRelayCommand ClearLicenseCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }

    /// <summary>
    /// The setter does two things: it records the chosen id into the shared settings, and while
    /// captioning it also switches the live input.
    /// </summary>
    public AudioInputDevice? SelectedAudioDevice
    {
        get => _selectedAudioDevice;
        set
        {
            // Persist the chosen device only for user picks; while the device list is being
            // rebuilt the selection churns and must not overwrite the saved id.
            if (SetProperty(ref _selectedAudioDevice, value) && !_isRefreshingAudioDevices)
            {
                // A null device is stored as an empty id instead of null.
                _settings.SelectedAudioDeviceId = value?.Id ?? string.Empty;
                if (IsCaptioning)
                {
                    // Fire-and-forget so the setter returns at once; a live session is switched to
                    // the new input without stopping captions. A null value is passed through
                    // as-is.
                    _ = SwitchAudioInputAsync(value);
                }
            }
        }
    }

    /// <summary>
    /// Changing the monitor raises the derived preview properties and records the monitor id. It
    /// moves the output only if the output is open and no refresh is in progress.
    /// </summary>
    public MonitorInfo? SelectedMonitor
    {
        get => _selectedMonitor;
        set
        {
            if (SetProperty(ref _selectedMonitor, value))
            {
                // Preview size, label and panel minimum heights are derived from the selected
                // monitor, so they are re-raised whenever it changes.
                OnPropertyChanged(nameof(PreviewRasterWidth));
                OnPropertyChanged(nameof(PreviewRasterHeight));
                OnPropertyChanged(nameof(PreviewRasterLabel));
                OnPropertyChanged(nameof(HistoryPanelMinHeight));
                OnPropertyChanged(nameof(LivePanelMinHeight));
                // A null monitor is saved as an empty id, the same rule the audio device uses.
                _settings.SelectedOutputMonitorId = value?.Id ?? string.Empty;
                // Moving the output is skipped while the monitor list is rebuilt, so a refresh
                // does not bounce an open output window between screens.
                if (!_isRefreshingMonitors && _outputDisplay.IsOutputOpen)
                {
                    // The text passed here is a status prefix, so the resulting output status
                    // starts with "Output moved to".
                    SendSelectedMonitorToOutput("Output moved to");
                }
            }
        }
    }

    public LocalModelOption? SelectedSpeechModel
    {
        get => _selectedSpeechModel;
        set
        {
            // Preloading is suppressed while settings are applied in bulk and while captioning, so
            // loading a config or a live session never triggers a model swap.
            if (SetProperty(ref _selectedSpeechModel, value) && !_isApplyingSettings && !IsCaptioning)
            {
                // The preload is started without awaiting it, so the setter returns while the
                // model loads.
                PreloadSelectedWhisperModelAsync();
            }
        }
    }

    /// <summary>
    /// A plain stored selection: changing it runs no preload and writes nothing into the settings
    /// object.
    /// </summary>
    public LocalModelOption? SelectedTranslationModel
    {
        get => _selectedTranslationModel;
        set => SetProperty(ref _selectedTranslationModel, value);
    }

    /// <summary>
    /// Preloading needs four things together: a real change, no bulk apply in progress, no live
    /// session, and the new value equal to Local Whisper.
    /// </summary>
    public string SelectedTranscriptionProvider
    {
        get => _selectedTranscriptionProvider;
        set
        {
            // Only a change to the Local Whisper provider preloads a model; switching to Mock
            // needs nothing loaded. The comparison ignores case.
            if (SetProperty(ref _selectedTranscriptionProvider, value) &&
                !_isApplyingSettings &&
                !IsCaptioning &&
                string.Equals(value, "Local Whisper", StringComparison.OrdinalIgnoreCase))
            {
                PreloadSelectedWhisperModelAsync();
            }
        }
    }

    public string SourceLanguage
    {
        get => _sourceLanguage;
        set
        {
            // The source language can change which Whisper model is preferred (English-only versus
            // multilingual), so a change may need a different model preloaded.
            if (SetProperty(ref _sourceLanguage, value) && !_isApplyingSettings && !IsCaptioning)
            {
                PreloadSelectedWhisperModelAsync();
            }
        }
    }

    /// <summary>
    /// The target language only stores and notifies; unlike the source language, changing it does
    /// not trigger a preload.
    /// </summary>
    public string TargetLanguage
    {
        get => _targetLanguage;
        set => SetProperty(ref _targetLanguage, value);
    }

    public bool TranslationEnabled
    {
        get => _translationEnabled;
        set => SetProperty(ref _translationEnabled, value);
    }

    /// <summary>
    /// The flag can change the language status and the preferred model, so it refreshes the status
    /// first and then decides whether to preload.
    /// </summary>
    public bool WhisperTranslateToEnglish
    {
        get => _whisperTranslateToEnglish;
        set
        {
            // The language status text is refreshed even during settings application or
            // captioning; only the model preload is held back in those states.
            if (SetProperty(ref _whisperTranslateToEnglish, value))
            {
                UpdateLanguageStatus();
                if (!_isApplyingSettings && !IsCaptioning)
                {
                    PreloadSelectedWhisperModelAsync();
                }
            }
        }
    }

    /// <summary>
    /// UpdateVuMeterSegments runs only when the level really changes, because SetProperty returns
    /// false for an equal value.
    /// </summary>
    public double AudioLevelPercent
    {
        get => _audioLevelPercent;
        set
        {
            // The peak text, meter state, hot and clip indicators and VU segments all derive from
            // this level, so they refresh only when the value actually changes.
            if (SetProperty(ref _audioLevelPercent, value))
            {
                OnPropertyChanged(nameof(AudioPeakDbText));
                OnPropertyChanged(nameof(AudioMeterStateText));
                OnPropertyChanged(nameof(AudioHotVisibility));
                OnPropertyChanged(nameof(AudioClipVisibility));
                UpdateVuMeterSegments();
            }
        }
    }

    /// <summary>
    /// Each status setter notifies only when the text differs from the current text, so repeating
    /// the same status raises nothing.
    /// </summary>
    public string SessionStatus
    {
        get => _sessionStatus;
        set => SetProperty(ref _sessionStatus, value);
    }

    public string AudioStatus
    {
        get => _audioStatus;
        set => SetProperty(ref _audioStatus, value);
    }

    public string SttStatus
    {
        get => _sttStatus;
        set => SetProperty(ref _sttStatus, value);
    }

    public string TranslationStatus
    {
        get => _translationStatus;
        set => SetProperty(ref _translationStatus, value);
    }

    public string OutputStatus
    {
        get => _outputStatus;
        set => SetProperty(ref _outputStatus, value);
    }

    public string SaveStatus
    {
        get => _saveStatus;
        set => SetProperty(ref _saveStatus, value);
    }

    /// <summary>
    /// The comparison is made on the cleaned text, so input that cleans to the current name changes
    /// nothing and raises no title notifications.
    /// </summary>
    public string BrandName
    {
        get => _brandName;
        set
        {
            // The name is cleaned to a single line before storing, so the window titles built from
            // it never contain line breaks.
            if (SetProperty(ref _brandName, CleanSingleLine(value)))
            {
                OnPropertyChanged(nameof(AppWindowTitle));
                OnPropertyChanged(nameof(OutputWindowTitle));
            }
        }
    }

    public string BrandSubtitle
    {
        get => _brandSubtitle;
        set
        {
            // The subtitle is part of the main window title only; the output window title uses the
            // brand name alone, so it is not re-raised here.
            if (SetProperty(ref _brandSubtitle, CleanSingleLine(value)))
            {
                OnPropertyChanged(nameof(AppWindowTitle));
            }
        }
    }

    /// <summary>
    /// With no brand name the fixed product title is used; a subtitle alone is never shown. With a
    /// name, e.g. "ELC" and "Event Live Captions", the title is "ELC - Event Live Captions".
    /// </summary>
    public string AppWindowTitle =>
        string.IsNullOrWhiteSpace(BrandName)
            ? "Event Live Captions"
            : BrandName + " - " + BrandSubtitle;

    /// <summary>
    /// Follows the same fallback as the main title, e.g. "ELC Output" when a brand name is set.
    /// </summary>
    public string OutputWindowTitle =>
        string.IsNullOrWhiteSpace(BrandName)
            ? "Event Live Captions Output"
            : BrandName + " Output";

    /// <summary>
    /// The legal text is a fixed constant and raises no change notification.
    /// </summary>
    public string AboutLegalText =>
        "Copyright (C) 2026 Sam Rivera. " +
        "Event Live Captions (ELC) was developed and created by Sam Rivera. " +
        "All rights, usage, distribution, licensing, and commercial control are owned by Sam Rivera. " +
        "Use of this software is subject to the license terms issued by Sam Rivera or an authorized licensing system. " +
        "Unauthorized resale, redistribution, sublicensing, copying, reverse engineering, or transfer of machine-bound licenses is not permitted. " +
        "Future licensing will be issued per machine ID and will be non-transferable unless expressly authorized in writing by Sam Rivera.";

    /// <summary>
    /// The version text is rebuilt on every read by calling GetAppVersion, and no change
    /// notification is ever raised for it.
    /// </summary>
    public string AppVersionText =>
        "Version " + GetAppVersion();
}

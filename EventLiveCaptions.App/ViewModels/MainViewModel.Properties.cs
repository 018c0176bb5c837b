/*
 * Exposes the main window's settings and status as change-notifying properties for WPF binding.
 * Most setters first normalise or clamp the incoming value and store it through SetProperty. Only
 * when the stored value really changes do they raise the names of the computed properties that
 * read it, and then call RefreshVisibleOutputText or RaiseQrLayoutChanged to rebuild the output.
 * The computed properties (visibilities, grid lengths, brushes, minimum heights, dB texts) keep no
 * state and are recalculated from the backing fields on every read, so a setter that does not
 * raise their names leaves them stale in the view. While _isApplyingSettings is set, the brand
 * preset and the CUDA prompt reset are suppressed.
 */
using System;
using System.Windows;
using System.Windows.Media;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// The bound properties: licence, branding, captions, output layout and colours, the QR panel,
/// folders, downloads, updates, the room agent and the side panels.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IRoomAgentController, IDisposable
{
    /// <summary>
    /// The value passes through CleanSingleLine before SetProperty compares it, so assigning text
    /// whose cleaned form equals the stored one raises nothing.
    /// </summary>
    public string LicenseServerUrl
    {
        get => _licenseServerUrl;
        set => SetProperty(ref _licenseServerUrl, CleanSingleLine(value));
    }

    /// <summary>
    /// The key is normalised before the comparison, and only a real change re-raises
    /// LicenseKeyHelpText, which GetLicenseKeyHelpText recomputes from the stored key on every
    /// read.
    /// </summary>
    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, NormalizeLicenseKeyInput(value)))
            {
                OnPropertyChanged(nameof(LicenseKeyHelpText));
            }
        }
    }

    public string LicenseKeyHelpText
        => GetLicenseKeyHelpText(LicenseKey);

    public string LicenseMachineId => _machineId;

    /// <summary>
    /// The licence status, last-checked and expiry texts are display strings that are set from
    /// outside; their setters only store and notify.
    /// </summary>
    public string LicenseStatusText
    {
        get => _licenseStatusText;
        set => SetProperty(ref _licenseStatusText, value);
    }

    public string LicenseLastCheckedText
    {
        get => _licenseLastCheckedText;
        set => SetProperty(ref _licenseLastCheckedText, value);
    }

    public string LicenseExpiresText
    {
        get => _licenseExpiresText;
        set => SetProperty(ref _licenseExpiresText, value);
    }

    /// <summary>
    /// Both the image source and the visibility are derived from this path, so both are re-raised
    /// together whenever the cleaned path changes.
    /// </summary>
    public string BrandLogoPath
    {
        get => _brandLogoPath;
        set
        {
            if (SetProperty(ref _brandLogoPath, CleanSingleLine(value)))
            {
                OnPropertyChanged(nameof(BrandLogoImageSource));
                OnPropertyChanged(nameof(BrandLogoVisibility));
            }
        }
    }

    public string BrandLogoImageSource => BrandLogoPath;

    /// <summary>
    /// A null, empty or whitespace-only path collapses the logo rather than showing an empty image
    /// area.
    /// </summary>
    public Visibility BrandLogoVisibility => string.IsNullOrWhiteSpace(BrandLogoPath) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The preset runs only when the normalised mode actually changes and _isApplyingSettings is
    /// false, so restoring saved settings, which may set the mode and the individual colours in
    /// turn, does not trigger ApplyBrandPreset over them.
    /// </summary>
    public string BrandThemeMode
    {
        get => _brandThemeMode;
        set
        {
            if (SetProperty(ref _brandThemeMode, NormalizeBrandThemeMode(value)) && !_isApplyingSettings)
            {
                ApplyBrandPreset(BrandThemeMode);
            }
        }
    }

    /// <summary>
    /// Each brand colour setter hands SetBrandColorProperty its own backing field and a brush key,
    /// and every key in this group is distinct, so each colour setting stays tied to exactly one
    /// brush name.
    /// </summary>
    public string BrandBackgroundColor
    {
        get => _brandBackgroundColor;
        set => SetBrandColorProperty(ref _brandBackgroundColor, value, "ELCBackgroundBrush");
    }

    public string BrandHeaderColor
    {
        get => _brandHeaderColor;
        set => SetBrandColorProperty(ref _brandHeaderColor, value, "ELCHeaderBrush");
    }

    public string BrandPanelColor
    {
        get => _brandPanelColor;
        set => SetBrandColorProperty(ref _brandPanelColor, value, "ELCPanelBrush");
    }

    public string BrandPanelAltColor
    {
        get => _brandPanelAltColor;
        set => SetBrandColorProperty(ref _brandPanelAltColor, value, "ELCPanelAltBrush");
    }

    public string BrandTextColor
    {
        get => _brandTextColor;
        set => SetBrandColorProperty(ref _brandTextColor, value, "ELCCreamBrush");
    }

    public string BrandMutedTextColor
    {
        get => _brandMutedTextColor;
        set => SetBrandColorProperty(ref _brandMutedTextColor, value, "ELCGrayBrush");
    }

    public string BrandAccentColor
    {
        get => _brandAccentColor;
        set => SetBrandColorProperty(ref _brandAccentColor, value, "ELCAccentBrush");
    }

    public string BrandSecondaryAccentColor
    {
        get => _brandSecondaryAccentColor;
        set => SetBrandColorProperty(ref _brandSecondaryAccentColor, value, "ELCSecondaryAccentBrush");
    }

    /// <summary>
    /// The caption and output texts are plain stored strings; their setters notify only their own
    /// name and trigger no refresh.
    /// </summary>
    public string LiveCaptionText
    {
        get => _liveCaptionText;
        set => SetProperty(ref _liveCaptionText, value);
    }

    public string VisibleOutputText
    {
        get => _visibleOutputText;
        set => SetProperty(ref _visibleOutputText, value);
    }

    public string HistoryOutputText
    {
        get => _historyOutputText;
        set => SetProperty(ref _historyOutputText, value);
    }

    public string LiveOutputText
    {
        get => _liveOutputText;
        set => SetProperty(ref _liveOutputText, value);
    }

    /// <summary>
    /// The profanity list, whitelist and the enable flag are stored as given; only the replacement
    /// option is normalised before storing.
    /// </summary>
    public string ProfanityListText
    {
        get => _profanityListText;
        set => SetProperty(ref _profanityListText, value);
    }

    public string WhitelistText
    {
        get => _whitelistText;
        set => SetProperty(ref _whitelistText, value);
    }

    public bool ProfanityFilterEnabled
    {
        get => _profanityFilterEnabled;
        set => SetProperty(ref _profanityFilterEnabled, value);
    }

    public string SelectedProfanityReplacement
    {
        get => _selectedProfanityReplacement;
        set => SetProperty(ref _selectedProfanityReplacement, NormalizeProfanityReplacementOption(value));
    }

    /// <summary>
    /// StartCaptionsCommand and StopCaptionsCommand are asked to re-query CanExecute on each
    /// change, so the enabled state of both buttons follows this flag.
    /// </summary>
    public bool IsCaptioning
    {
        get => _isCaptioning;
        set
        {
            if (SetProperty(ref _isCaptioning, value))
            {
                StartCaptionsCommand.RaiseCanExecuteChanged();
                StopCaptionsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// An RMS change re-raises only the RMS text and redraws the VU meter segments; the peak text,
    /// state text and hot/clip visibilities read AudioLevelPercent and are not raised here.
    /// </summary>
    public double AudioRmsPercent
    {
        get => _audioRmsPercent;
        set
        {
            if (SetProperty(ref _audioRmsPercent, value))
            {
                OnPropertyChanged(nameof(AudioRmsDbText));
                UpdateVuMeterSegments();
            }
        }
    }

    /// <summary>
    /// Both texts format PercentToDb to one decimal place, so a level of -12.34 dB reads "Peak
    /// -12.3 dBFS".
    /// </summary>
    public string AudioPeakDbText => $"Peak {PercentToDb(AudioLevelPercent):0.0} dBFS";

    public string AudioRmsDbText => $"RMS {PercentToDb(AudioRmsPercent):0.0} dBFS";

    /// <summary>
    /// The bands are checked from loudest down, so each band's upper bound is the previous band's
    /// lower one: a peak of -0.5 dB gives CLIP, -6 gives HOT, -20 gives GOOD and -40 gives LOW.
    /// </summary>
    public string AudioMeterStateText
    {
        get
        {
            var peakDb = PercentToDb(AudioLevelPercent);
            if (peakDb >= -1)
            {
                return "CLIP";
            }

            if (peakDb >= -10)
            {
                return "HOT";
            }

            return peakDb >= -35 ? "GOOD" : "LOW";
        }
    }

    /// <summary>
    /// The hot band is half-open at [-10, -1), so the hot and clip indicators never show together;
    /// a peak of exactly -1 dB shows only clip.
    /// </summary>
    public Visibility AudioHotVisibility =>
        PercentToDb(AudioLevelPercent) >= -10 && PercentToDb(AudioLevelPercent) < -1
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility AudioClipVisibility =>
        PercentToDb(AudioLevelPercent) >= -1
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The gain is held to plus or minus 10 dB, so assigning 15 stores 10.
    /// </summary>
    public double AudioMeterGainDb
    {
        get => _audioMeterGainDb;
        set => SetProperty(ref _audioMeterGainDb, Math.Clamp(value, -10d, 10d));
    }

    /// <summary>
    /// The clamp runs before the comparison: with the size already at 28, assigning 10 stores 28
    /// again, counts as no change and skips the refresh. On a real change the live panel's minimum
    /// height is re-raised because its formula reads this size.
    /// </summary>
    public double OutputFontSize
    {
        get => _outputFontSize;
        set
        {
            if (SetProperty(ref _outputFontSize, Math.Clamp(value, 28d, MaxLiveFontSize)))
            {
                OnPropertyChanged(nameof(LivePanelMinHeight));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// At least one visible line is always kept, so assigning 0 stores 1.
    /// </summary>
    public int VisibleLineCount
    {
        get => _visibleLineCount;
        set
        {
            if (SetProperty(ref _visibleLineCount, Math.Clamp(value, 1, MaxVisibleLineCount)))
            {
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// The normalised layout name is what the two layout visibilities compare against, so the
    /// normaliser's output must match their exact strings.
    /// </summary>
    public string SelectedOutputLayout
    {
        get => _selectedOutputLayout;
        set
        {
            if (SetProperty(ref _selectedOutputLayout, NormalizeOutputLayout(value)))
            {
                OnPropertyChanged(nameof(CombinedLayoutVisibility));
                OnPropertyChanged(nameof(LowerThirdLayoutVisibility));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// Zero is allowed and means no history lines. It removes the splitter and, while live captions
    /// are shown, drops the history panel's minimum height to 0, which is why those three derived
    /// values are raised here.
    /// </summary>
    public int HistoryLineCount
    {
        get => _historyLineCount;
        set
        {
            if (SetProperty(ref _historyLineCount, Math.Clamp(value, 0, MaxHistoryLineCount)))
            {
                OnPropertyChanged(nameof(HistoryPanelMinHeight));
                OnPropertyChanged(nameof(SplitterGridLength));
                OnPropertyChanged(nameof(LiveSplitterVisibility));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// The font size feeds the history minimum-height formula, so that height is re-raised
    /// alongside the refresh.
    /// </summary>
    public double HistoryFontSize
    {
        get => _historyFontSize;
        set
        {
            if (SetProperty(ref _historyFontSize, Math.Clamp(value, 18d, MaxHistoryFontSize)))
            {
                OnPropertyChanged(nameof(HistoryPanelMinHeight));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// The alignment string is stored without normalising, and OutputTextAlignment decides how it
    /// is read.
    /// </summary>
    public string CaptionAlignment
    {
        get => _captionAlignment;
        set
        {
            if (SetProperty(ref _captionAlignment, value))
            {
                OnPropertyChanged(nameof(OutputTextAlignment));
            }
        }
    }

    /// <summary>
    /// The switch compares strings exactly and with case, so anything other than "Left" or "Right",
    /// including null or "left", centres the text.
    /// </summary>
    public TextAlignment OutputTextAlignment => CaptionAlignment switch
    {
        "Left" => TextAlignment.Left,
        "Right" => TextAlignment.Right,
        _ => TextAlignment.Center
    };

    public CaptionDisplayMode DisplayMode
    {
        get => _displayMode;
        set => SetProperty(ref _displayMode, value);
    }

    /// <summary>
    /// Exact string comparisons: any other layout name collapses both the stacked and the
    /// lower-third layout.
    /// </summary>
    public Visibility CombinedLayoutVisibility => SelectedOutputLayout == "Stacked captions"
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility LowerThirdLayoutVisibility => SelectedOutputLayout == "Live lower third + history"
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The live share is kept between 15 and 70 percent, and both panel row lengths are re-raised
    /// because they are derived from it.
    /// </summary>
    public double LivePanelPercent
    {
        get => _livePanelPercent;
        set
        {
            if (SetProperty(ref _livePanelPercent, Math.Clamp(value, 15d, 70d)))
            {
                OnPropertyChanged(nameof(HistoryPanelGridLength));
                OnPropertyChanged(nameof(LivePanelGridLength));
            }
        }
    }

    /// <summary>
    /// Every derived layout value that reads this flag is raised here, because hiding the live
    /// panel changes the row lengths, the splitter, both minimum heights and the panel visibility
    /// together.
    /// </summary>
    public bool ShowLiveCaptionsOnOutput
    {
        get => _showLiveCaptionsOnOutput;
        set
        {
            if (SetProperty(ref _showLiveCaptionsOnOutput, value))
            {
                OnPropertyChanged(nameof(HistoryPanelGridLength));
                OnPropertyChanged(nameof(LivePanelGridLength));
                OnPropertyChanged(nameof(SplitterGridLength));
                OnPropertyChanged(nameof(LivePanelMinHeight));
                OnPropertyChanged(nameof(HistoryPanelMinHeight));
                OnPropertyChanged(nameof(LiveOutputPanelVisibility));
                OnPropertyChanged(nameof(LiveSplitterVisibility));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// The flow mode is normalised first. HistoryItemsVerticalAlignment is raised because it
    /// compares the mode with HistoryNewestAtTop.
    /// </summary>
    public string HistoryFlowMode
    {
        get => _historyFlowMode;
        set
        {
            if (SetProperty(ref _historyFlowMode, NormalizeHistoryFlowMode(value)))
            {
                OnPropertyChanged(nameof(HistoryItemsVerticalAlignment));
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// The rows split as stars from the live percentage, for example 30 percent gives history 70*
    /// and live 30*. When live captions are hidden, history takes 1* and the live row is zero
    /// height.
    /// </summary>
    public GridLength HistoryPanelGridLength => ShowLiveCaptionsOnOutput
        ? new GridLength(Math.Max(1, 100 - LivePanelPercent), GridUnitType.Star)
        : new GridLength(1, GridUnitType.Star);

    public GridLength LivePanelGridLength => ShowLiveCaptionsOnOutput
        ? new GridLength(Math.Max(1, LivePanelPercent), GridUnitType.Star)
        : new GridLength(0);

    /// <summary>
    /// The 10-pixel splitter exists only when there is both a live panel and at least one history
    /// line to divide it from.
    /// </summary>
    public GridLength SplitterGridLength => ShowLiveCaptionsOnOutput && HistoryLineCount > 0
        ? new GridLength(10)
        : new GridLength(0);

    public Visibility LiveOutputPanelVisibility => ShowLiveCaptionsOnOutput
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility LiveSplitterVisibility => ShowLiveCaptionsOnOutput && HistoryLineCount > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    public VerticalAlignment HistoryItemsVerticalAlignment => HistoryFlowMode == HistoryNewestAtTop
        ? VerticalAlignment.Top
        : VerticalAlignment.Bottom;

    /// <summary>
    /// With live captions shown, 3 history lines at size 30 on a 1080-high raster give 3*30*1.45+64
    /// = 194.5. The upper limit is max(520, 998*0.72) = 718.56 and the cap is max(90, 998*0.74) =
    /// 738.52, so the result is 194.5. When the live panel is hidden, the result is a fixed 90.
    /// </summary>
    public double HistoryPanelMinHeight
    {
        get
        {
            if (HistoryLineCount <= 0 && ShowLiveCaptionsOnOutput)
            {
                return 0;
            }

            var visibleHistoryLineCount = ShowLiveCaptionsOnOutput
                ? HistoryLineCount
                : Math.Max(1, HistoryLineCount);
            var calculatedHeight = visibleHistoryLineCount * HistoryFontSize * 1.45 + 64;
            var maxHeight = Math.Max(520, (PreviewRasterHeight - 82) * 0.72);
            var layoutCapHeight = Math.Max(90, (PreviewRasterHeight - 82) * 0.74);
            return ShowLiveCaptionsOnOutput
                ? Math.Min(Math.Clamp(calculatedHeight, 90, maxHeight), layoutCapHeight)
                : 90;
        }
    }

    /// <summary>
    /// At output size 60 on a 1080-high raster, 60*1.6+76 = 172 lies within [120, 449.1] and below
    /// the cap of 459.08, so the minimum is 172. It is 0 whenever the live panel is hidden.
    /// </summary>
    public double LivePanelMinHeight
    {
        get
        {
            if (!ShowLiveCaptionsOnOutput)
            {
                return 0;
            }

            var calculatedHeight = OutputFontSize * 1.6 + 76;
            var maxHeight = Math.Max(360, (PreviewRasterHeight - 82) * 0.45);
            var layoutCapHeight = Math.Max(120, (PreviewRasterHeight - 82) * 0.46);
            return Math.Min(Math.Clamp(calculatedHeight, 120, maxHeight), layoutCapHeight);
        }
    }

    /// <summary>
    /// With no selected monitor, the preview assumes 1920x1080, and Math.Max keeps both sides at
    /// least 1 so the height-based formulas never work from zero.
    /// </summary>
    public double PreviewRasterWidth => Math.Max(1, SelectedMonitor?.Width ?? 1920);

    public double PreviewRasterHeight => Math.Max(1, SelectedMonitor?.Height ?? 1080);

    public string PreviewRasterLabel => $"Preview raster {PreviewRasterWidth:0}x{PreviewRasterHeight:0}";

    /// <summary>
    /// Each output colour setter passes the name of the brush derived from it to SetColorProperty,
    /// so that brush can be re-raised when the colour string changes.
    /// </summary>
    public string OutputBackgroundColor
    {
        get => _outputBackgroundColor;
        set => SetColorProperty(ref _outputBackgroundColor, value, nameof(OutputBackgroundBrush));
    }

    public string LiveTextColor
    {
        get => _liveTextColor;
        set => SetColorProperty(ref _liveTextColor, value, nameof(LiveTextBrush));
    }

    public string HistoryTextColor
    {
        get => _historyTextColor;
        set => SetColorProperty(ref _historyTextColor, value, nameof(HistoryTextBrush));
    }

    public string DividerColor
    {
        get => _dividerColor;
        set => SetColorProperty(ref _dividerColor, value, nameof(DividerBrush));
    }

    public string StreamTextColor
    {
        get => _streamTextColor;
        set => SetColorProperty(ref _streamTextColor, value, nameof(StreamTextBrush));
    }

    public string LiveBackgroundColor
    {
        get => _liveBackgroundColor;
        set => SetColorProperty(ref _liveBackgroundColor, value, nameof(LiveBackgroundBrush));
    }

    public string HistoryBackgroundColor
    {
        get => _historyBackgroundColor;
        set => SetColorProperty(ref _historyBackgroundColor, value, nameof(HistoryBackgroundBrush));
    }

    /// <summary>
    /// Brushes are created on every read from the stored string, with a fixed fallback colour
    /// passed to CreateBrush. The eight-digit fallbacks for the live and history backgrounds
    /// include an alpha byte, so those panels are partly transparent.
    /// </summary>
    public Brush OutputBackgroundBrush => CreateBrush(OutputBackgroundColor, "#14191B");

    public Brush LiveTextBrush => CreateBrush(LiveTextColor, "#FFFFFF");

    public Brush HistoryTextBrush => CreateBrush(HistoryTextColor, "#F5F5F5");

    public Brush DividerBrush => CreateBrush(DividerColor, "#C9A961");

    public Brush StreamTextBrush => CreateBrush(StreamTextColor, "#D4B670");

    public Brush LiveBackgroundBrush => CreateBrush(LiveBackgroundColor, "#CC14191B");

    public Brush HistoryBackgroundBrush => CreateBrush(HistoryBackgroundColor, "#6620282B");

    /// <summary>
    /// The test text switches and strings each refresh the output on change, so edits to the sample
    /// text show in the preview at once.
    /// </summary>
    public bool ShowTestLiveText
    {
        get => _showTestLiveText;
        set
        {
            if (SetProperty(ref _showTestLiveText, value))
            {
                RefreshVisibleOutputText();
            }
        }
    }

    public bool ShowTestHistoryText
    {
        get => _showTestHistoryText;
        set
        {
            if (SetProperty(ref _showTestHistoryText, value))
            {
                RefreshVisibleOutputText();
            }
        }
    }

    public string TestLiveText
    {
        get => _testLiveText;
        set
        {
            if (SetProperty(ref _testLiveText, value))
            {
                RefreshVisibleOutputText();
            }
        }
    }

    public string TestHistoryText
    {
        get => _testHistoryText;
        set
        {
            if (SetProperty(ref _testHistoryText, value))
            {
                RefreshVisibleOutputText();
            }
        }
    }

    /// <summary>
    /// Enabling the panel, its side and its width all go through RaiseQrLayoutChanged, because the
    /// column widths and the left/right visibilities below read these three values together.
    /// </summary>
    public bool QrPanelEnabled
    {
        get => _qrPanelEnabled;
        set
        {
            if (SetProperty(ref _qrPanelEnabled, value))
            {
                RaiseQrLayoutChanged();
            }
        }
    }

    public string QrPanelSide
    {
        get => _qrPanelSide;
        set
        {
            if (SetProperty(ref _qrPanelSide, NormalizeQrPanelSide(value)))
            {
                RaiseQrLayoutChanged();
            }
        }
    }

    public double QrPanelWidthPercent
    {
        get => _qrPanelWidthPercent;
        set
        {
            // The QR column is held between 8 and 35 percent; because of that cap, the caption
            // column's Math.Max(35, ...) floor is not reached through this setter.
            if (SetProperty(ref _qrPanelWidthPercent, Math.Clamp(value, 8d, 35d)))
            {
                RaiseQrLayoutChanged();
            }
        }
    }

    /// <summary>
    /// The cleaned path drives both the image visibility and the image source, so both are
    /// re-raised on change.
    /// </summary>
    public string QrCodeImagePath
    {
        get => _qrCodeImagePath;
        set
        {
            if (SetProperty(ref _qrCodeImagePath, CleanSingleLine(value)))
            {
                OnPropertyChanged(nameof(QrImageVisibility));
                OnPropertyChanged(nameof(QrCodeImageSource));
            }
        }
    }

    public string QrCodeLink
    {
        get => _qrCodeLink;
        set
        {
            if (SetProperty(ref _qrCodeLink, CleanSingleLine(value)))
            {
                OnPropertyChanged(nameof(QrCodeLinkVisibility));
            }
        }
    }

    public string QrInstructions
    {
        get => _qrInstructions;
        set
        {
            if (SetProperty(ref _qrInstructions, value))
            {
                OnPropertyChanged(nameof(QrInstructionsVisibility));
            }
        }
    }

    /// <summary>
    /// The percentage is held between 0 and 100 so that neither spacer below gets a negative star
    /// value.
    /// </summary>
    public double QrContentVerticalPercent
    {
        get => _qrContentVerticalPercent;
        set
        {
            if (SetProperty(ref _qrContentVerticalPercent, Math.Clamp(value, 0d, 100d)))
            {
                OnPropertyChanged(nameof(QrTopSpacerGridLength));
                OnPropertyChanged(nameof(QrBottomSpacerGridLength));
            }
        }
    }

    /// <summary>
    /// Only the exact strings "Left" and "Right" place the panel, which is why the setter
    /// normalises the side before storing it.
    /// </summary>
    public Visibility QrPanelLeftVisibility => QrPanelEnabled && QrPanelSide == "Left"
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility QrPanelRightVisibility => QrPanelEnabled && QrPanelSide == "Right"
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// With the panel on the left at 20 percent, the columns become 20* for QR, 80* for captions
    /// and 0 on the right.
    /// </summary>
    public GridLength QrLeftColumnWidth => QrPanelEnabled && QrPanelSide == "Left"
        ? new GridLength(QrPanelWidthPercent, GridUnitType.Star)
        : new GridLength(0);

    public GridLength QrRightColumnWidth => QrPanelEnabled && QrPanelSide == "Right"
        ? new GridLength(QrPanelWidthPercent, GridUnitType.Star)
        : new GridLength(0);

    public GridLength CaptionColumnWidth => QrPanelEnabled
        ? new GridLength(Math.Max(35, 100 - QrPanelWidthPercent), GridUnitType.Star)
        : new GridLength(1, GridUnitType.Star);

    public Visibility QrImageVisibility => string.IsNullOrWhiteSpace(QrCodeImagePath)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility QrCodeLinkVisibility => string.IsNullOrWhiteSpace(QrCodeLink)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility QrInstructionsVisibility => string.IsNullOrWhiteSpace(QrInstructions)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public string QrCodeImageSource => QrCodeImagePath;

    /// <summary>
    /// The two spacers share 100 stars, so a value of 30 gives 30* above and 70* below, placing the
    /// QR content 30 percent of the free height down.
    /// </summary>
    public GridLength QrTopSpacerGridLength => new(Math.Max(0, QrContentVerticalPercent), GridUnitType.Star);

    public GridLength QrBottomSpacerGridLength => new(Math.Max(0, 100 - QrContentVerticalPercent), GridUnitType.Star);

    /// <summary>
    /// The live share is derived from the measured panel heights: history 300 and live 200 give 40
    /// percent. The value still passes through the setter's clamp, so live 900 against history 100
    /// stores 70. A zero or negative total returns early, before the division would produce NaN or
    /// infinity.
    /// </summary>
    public void UpdateLivePanelPercentFromActualHeights(double historyHeight, double liveHeight)
    {
        var total = historyHeight + liveHeight;
        if (total <= 0)
        {
            return;
        }

        LivePanelPercent = (liveHeight / total) * 100;
    }

    public string TranscriptRootFolder
    {
        get => _transcriptRootFolder;
        set => SetProperty(ref _transcriptRootFolder, value);
    }

    /// <summary>
    /// The download, model, CUDA, hardware and update status texts are display strings whose
    /// setters only notify.
    /// </summary>
    public string DownloadStatus
    {
        get => _downloadStatus;
        set => SetProperty(ref _downloadStatus, value);
    }

    public string SpeechModelStatus
    {
        get => _speechModelStatus;
        set => SetProperty(ref _speechModelStatus, value);
    }

    public string CudaRuntimeStatus
    {
        get => _cudaRuntimeStatus;
        set => SetProperty(ref _cudaRuntimeStatus, value);
    }

    public string TranslationModelStatus
    {
        get => _translationModelStatus;
        set => SetProperty(ref _translationModelStatus, value);
    }

    public string UpdateFeedUrl
    {
        get => _updateFeedUrl;
        set => SetProperty(ref _updateFeedUrl, value);
    }

    public bool CheckForUpdatesOnStartup
    {
        get => _checkForUpdatesOnStartup;
        set => SetProperty(ref _checkForUpdatesOnStartup, value);
    }

    public bool PromptForCudaRuntimeOnNvidiaGpu
    {
        get => _promptForCudaRuntimeOnNvidiaGpu;
        set
        {
            // The dismissed flag is cleared only when the prompt option is switched on outside
            // settings loading, so turning it back on re-arms the prompt, while turning it off
            // leaves the flag as it was.
            if (SetProperty(ref _promptForCudaRuntimeOnNvidiaGpu, value) && value && !_isApplyingSettings)
            {
                _settings.CudaRuntimePromptDismissed = false;
            }
        }
    }

    public bool AutoDownloadCudaRuntimeOnNvidiaGpu
    {
        get => _autoDownloadCudaRuntimeOnNvidiaGpu;
        set => SetProperty(ref _autoDownloadCudaRuntimeOnNvidiaGpu, value);
    }

    public string GraphicsHardwareStatus
    {
        get => _graphicsHardwareStatus;
        set => SetProperty(ref _graphicsHardwareStatus, value);
    }

    public string UpdateStatus
    {
        get => _updateStatus;
        set => SetProperty(ref _updateStatus, value);
    }

    public bool RoomAgentEnabled
    {
        get => _roomAgentEnabled;
        set => SetProperty(ref _roomAgentEnabled, value);
    }

    /// <summary>
    /// The bind address and the port both feed the endpoint preview, so each of them re-raises it
    /// on change.
    /// </summary>
    public string RoomAgentBindAddress
    {
        get => _roomAgentBindAddress;
        set
        {
            if (SetProperty(ref _roomAgentBindAddress, value))
            {
                OnPropertyChanged(nameof(RoomAgentEndpointPreview));
            }
        }
    }

    public int RoomAgentPort
    {
        get => _roomAgentPort;
        set
        {
            if (SetProperty(ref _roomAgentPort, value))
            {
                OnPropertyChanged(nameof(RoomAgentEndpointPreview));
            }
        }
    }

    /// <summary>
    /// The access token, the room, venue and area names and the pairing fields are stored exactly
    /// as given, without normalising.
    /// </summary>
    public string RoomAgentAccessToken
    {
        get => _roomAgentAccessToken;
        set => SetProperty(ref _roomAgentAccessToken, value);
    }

    public string RoomAgentRoomName
    {
        get => _roomAgentRoomName;
        set => SetProperty(ref _roomAgentRoomName, value);
    }

    public string RoomAgentVenueName
    {
        get => _roomAgentVenueName;
        set => SetProperty(ref _roomAgentVenueName, value);
    }

    public string RoomAgentAreaName
    {
        get => _roomAgentAreaName;
        set => SetProperty(ref _roomAgentAreaName, value);
    }

    public string RoomAgentStatus
    {
        get => _roomAgentStatus;
        set => SetProperty(ref _roomAgentStatus, value);
    }

    public string RoomAgentPairingPin
    {
        get => _roomAgentPairingPin;
        set => SetProperty(ref _roomAgentPairingPin, value);
    }

    public string RoomAgentPairingStatus
    {
        get => _roomAgentPairingStatus;
        set => SetProperty(ref _roomAgentPairingStatus, value);
    }

    public string RoomAgentEndpointPreview
    {
        get
        {
            var host = string.IsNullOrWhiteSpace(RoomAgentBindAddress) || RoomAgentBindAddress is "0.0.0.0" or "*"
                ? Environment.MachineName
                : RoomAgentBindAddress.Trim();
            return $"http://{host}:{Math.Clamp(RoomAgentPort, 1024, 65535)}";
        }
    }

    /// <summary>
    /// The selected control room and the manual host, port and PIN are stored without validation
    /// and notify only their own names.
    /// </summary>
    public ControlRoomViewModel? SelectedControlRoom
    {
        get => _selectedControlRoom;
        set => SetProperty(ref _selectedControlRoom, value);
    }

    public string RoomControlStatus
    {
        get => _roomControlStatus;
        set => SetProperty(ref _roomControlStatus, value);
    }

    public string ManualRoomHost
    {
        get => _manualRoomHost;
        set => SetProperty(ref _manualRoomHost, value);
    }

    public int ManualRoomPort
    {
        get => _manualRoomPort;
        set => SetProperty(ref _manualRoomPort, value);
    }

    public string RoomPairingPin
    {
        get => _roomPairingPin;
        set => SetProperty(ref _roomPairingPin, value);
    }

    /// <summary>
    /// CanEditLanguageSettings is the plain inverse of this flag, so it is re-raised whenever the
    /// lock changes.
    /// </summary>
    public bool LanguageSettingsLocked
    {
        get => _languageSettingsLocked;
        set
        {
            if (SetProperty(ref _languageSettingsLocked, value))
            {
                OnPropertyChanged(nameof(CanEditLanguageSettings));
            }
        }
    }

    public bool CanEditLanguageSettings => !LanguageSettingsLocked;

    /// <summary>
    /// Collapsing the left panel changes its column width and both of its visibilities, so all
    /// three are re-raised together.
    /// </summary>
    public bool LeftPanelCollapsed
    {
        get => _leftPanelCollapsed;
        set
        {
            if (SetProperty(ref _leftPanelCollapsed, value))
            {
                OnPropertyChanged(nameof(LeftPanelColumnWidth));
                OnPropertyChanged(nameof(LeftPanelExpandedVisibility));
                OnPropertyChanged(nameof(LeftPanelCollapsedVisibility));
            }
        }
    }
}

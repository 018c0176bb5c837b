using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.ViewModels;

/// <summary>
/// The caption pipeline: provider text through the filter and translation into the live line,
/// the session, the history and the daily transcript; and audio into the meter and the provider.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Matches the Whisper provider's polish queue; older drafts will not be polished any more.
    /// </summary>
    private const int MaxPendingDraftCaptions = 8;
    private const double MeterFloorDb = -60;

    private void HookProvider(ITranscriptionProvider provider)
    {
        provider.InterimTextReceived += (_, args) => RunOnUi(() => ShowInterimCaption(provider, args));
        provider.FinalTextReceived += (_, args) => RunOnUi(() => _ = AddFinalCaptionAsync(provider, args));
        provider.StatusChanged += (_, args) => RunOnUi(() => SttStatus = args.Status);
    }

    private void ShowInterimCaption(ITranscriptionProvider provider, TranscriptionTextEventArgs args)
    {
        // Late text from a provider that was stopped or swapped out must not reach the screen.
        if (!ReferenceEquals(provider, _activeTranscriptionProvider))
            return;

        LiveCaptionText = _textFilter.Apply(args.Text, _settings).Text;
        RefreshVisibleOutputText();
    }

    private async Task AddFinalCaptionAsync(ITranscriptionProvider provider, TranscriptionTextEventArgs args)
    {
        if (!ReferenceEquals(provider, _activeTranscriptionProvider) || string.IsNullOrWhiteSpace(args.Text))
            return;

        var displayText = _textFilter.Apply(args.Text, _settings).Text;
        if (TranslationEnabled && !string.IsNullOrWhiteSpace(displayText))
            displayText = await _translationProvider.TranslateAsync(displayText, SourceLanguage, TargetLanguage) ?? displayText;

        // A line made only of removed words leaves nothing to show or save.
        if (string.IsNullOrWhiteSpace(displayText))
            return;

        var line = new CaptionLine(DateTimeOffset.Now, args.Text.Trim(), displayText, true, SourceLanguage, TranslationEnabled ? TargetLanguage : SourceLanguage);
        var item = new CaptionLineViewModel(line);
        // A polished final replaces the oldest draft still waiting for its polish pass.
        var pending = args.IsDraft ? null : _pendingDraftCaptions.FirstOrDefault();
        if (pending is not null)
        {
            _pendingDraftCaptions.Remove(pending);
            var index = CaptionHistory.IndexOf(pending.Item);
            // The draft is gone when the screen was cleared meanwhile; its polish is dropped too.
            if (index < 0)
                return;

            _captionSession.ReplaceCaption(pending.Item.Line, line);
            CaptionHistory[index] = item;
        }
        else
        {
            _captionSession.AddCaption(line);
            CaptionHistory.Add(item);
            // Only a new caption settles the live line; a polish arrives while the next one is
            // already being spoken.
            LiveCaptionText = string.Empty;
        }

        if (args.IsDraft)
        {
            _pendingDraftCaptions.Add(new PendingDraftCaption(item, ++_pendingDraftRevision));
            if (_pendingDraftCaptions.Count > MaxPendingDraftCaptions)
                _pendingDraftCaptions.RemoveAt(0);
        }

        RefreshVisibleOutputText();
        // The transcript takes each caption once, as first shown; a polish only updates the
        // session and the screen.
        if (pending is null)
        {
            var result = await _transcriptStorage.AppendFullTranscriptAsync(_settings.TranscriptRootFolder!, line, _settings.SaveFilteredTextToTranscript);
            if (!result.Success)
                SaveStatus = result.Message;
        }
    }

    private void OnAudioLevelChanged(object? sender, AudioLevelChangedEventArgs e)
    {
        RunOnUi(() =>
        {
            // The gain scales the meter only; the audio sent for transcription is untouched.
            var gain = Math.Pow(10, AudioMeterGainDb / 20);
            AudioLevelPercent = Math.Clamp(e.Peak * gain * 100, 0, 100);
            AudioRmsPercent = Math.Clamp(e.Rms * gain * 100, 0, 100);
        });
    }

    private void OnAudioBufferAvailable(object? sender, AudioBufferAvailableEventArgs e)
    {
        // Read once on the capture thread: a stop on the UI thread may clear the field meanwhile.
        var provider = _activeTranscriptionProvider;
        if (IsCaptioning && provider is not null)
            _ = provider.PushAudioAsync(e);
    }

    private void InitializeVuMeterSegments()
    {
        VuMeterSegments.Clear();
        for (var i = 1; i <= VuMeterSegmentCount; i++)
        {
            // Segments span -60 to 0 dBFS in the LOW, GOOD, HOT and CLIP bands of the meter text.
            var thresholdDb = MeterFloorDb - MeterFloorDb * i / VuMeterSegmentCount;
            var color = thresholdDb >= -1 ? "#E5484D" : thresholdDb >= -10 ? "#F5A524" : thresholdDb >= -35 ? "#46A758" : "#2F6F3E";
            VuMeterSegments.Add(new VuMeterSegment(thresholdDb, CreateBrush(color, color)));
        }
    }

    private void UpdateVuMeterSegments()
    {
        var peakDb = PercentToDb(AudioLevelPercent);
        var rmsDb = PercentToDb(AudioRmsPercent);
        foreach (var segment in VuMeterSegments)
        {
            segment.Opacity = rmsDb >= segment.ThresholdDb ? 1 : peakDb >= segment.ThresholdDb ? 0.55 : VuMeterSegment.UnlitOpacity;
        }
    }

    /// <summary>
    /// Percent of full scale to dBFS, floored at -60 so silence still reads as a number.
    /// </summary>
    private static double PercentToDb(double percent)
        => percent <= 0 ? MeterFloorDb : Math.Max(MeterFloorDb, 20 * Math.Log10(percent / 100));
}

/*
 * Turns pushed 16 kHz PCM16 audio into live captions using local Whisper models on the CUDA
 * runtime. InitializeAsync must run before StartAsync: it resolves the realtime (quick) and
 * primary model paths, languages and prompt, then builds and warms one or two processors.
 * PushAudioAsync appends converted samples to a locked input buffer, and the worker loop started
 * by StartAsync drains it every 15 ms. The loop gates the samples into an utterance buffer by RMS
 * speech detection and sends the trailing window to the quick processor for interim text. After
 * silence, or once the utterance is long enough, the loop hands the utterance to a draft-final
 * pass and, when polish is on, to a queue read by the slower primary processor. A lifecycle
 * semaphore serializes initialize, start, stop and dispose, and one semaphore per processor lets
 * each native context run a single transcription at a time.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace EventLiveCaptions.Transcription.Providers;

public sealed class LocalWhisperTranscriptionProvider : ITranscriptionProvider, IDisposable
{
    /// <summary>
    /// Whisper input must be 16 kHz, and PushAudioAsync drops buffers at any other rate. The sample
    /// counts below derive from it, e.g. 16000 * 500 / 1000 = 8000 samples for 0.5 s.
    /// </summary>
    private const int RequiredSampleRate = 16000;
    /// <summary>
    /// 0.5 s (8000 samples). The utterance must reach this before the loop transcribes anything,
    /// and warmup feeds this many zero samples.
    /// </summary>
    private const int QuickMinimumSamples = RequiredSampleRate * 500 / 1000;
    /// <summary>
    /// Each interim caption transcribes only the trailing 1.4 s (22400 samples) of the utterance.
    /// </summary>
    private const int QuickWindowSamples = RequiredSampleRate * 1400 / 1000;
    /// <summary>
    /// 0.8 s (12800 samples). A shorter utterance is never finalized, however long the silence
    /// after it.
    /// </summary>
    private const int FinalMinimumSamples = RequiredSampleRate * 800 / 1000;
    /// <summary>
    /// 8 s (128000 samples). An utterance this long is finalized even while speech continues.
    /// </summary>
    private const int MaximumUtteranceSamples = RequiredSampleRate * 8;
    /// <summary>
    /// 30 s (480000 samples) cap on input not yet drained by the loop; the oldest samples are cut
    /// first.
    /// </summary>
    private const int MaximumBufferedSamples = RequiredSampleRate * 30;
    /// <summary>
    /// Once the polish queue holds this many utterances, the oldest are dropped before a new one is
    /// added.
    /// </summary>
    private const int MaxQueuedFinalPolishJobs = 8;
    /// <summary>
    /// A drained chunk whose RMS is at or above this level counts as speech.
    /// </summary>
    private const float SpeechRmsThreshold = 0.0035f;
    /// <summary>
    /// If this environment variable is set, the file it names must exist, or
    /// EnsureCudaRuntimeAvailable throws.
    /// </summary>
    private const string ExternalCudaLibraryPathVariable = "ELC_WHISPER_CUDA_LIBRARY_PATH";

    /// <summary>
    /// The native files the CUDA runtime pack provides; the app's runtime check reads the same
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> RequiredCudaNativeFiles =
    [
        "whisper.dll",
        "ggml-whisper.dll",
        "ggml-base-whisper.dll",
        "ggml-cpu-whisper.dll",
        "ggml-cuda-whisper.dll",
        "cublas64_13.dll",
        "cublasLt64_13.dll",
        "cudart64_13.dll"
    ];

    private static readonly TimeSpan LoopDelay = TimeSpan.FromMilliseconds(15);
    /// <summary>
    /// Minimum gap between two quick caption windows taken by the loop.
    /// </summary>
    private static readonly TimeSpan QuickCaptionInterval = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// Time since the last loud chunk after which an utterance of at least 0.8 s is finalized.
    /// </summary>
    private static readonly TimeSpan SilenceToFinalize = TimeSpan.FromMilliseconds(380);
    /// <summary>
    /// Each polish job first waits this long, then polls at the interval below until no quick
    /// transcription is in flight.
    /// </summary>
    private static readonly TimeSpan FinalPolishYieldDelay = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan FinalPolishQuickWaitDelay = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Guards _sampleBuffer, which PushAudioAsync callers and the worker loop share.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Guards _latestQueuedQuickSamples between the loop and the quick transcription task.
    /// </summary>
    private readonly object _quickSyncRoot = new();
    /// <summary>
    /// Guards _queuedFinalPolishSamples between the loop and the polish worker.
    /// </summary>
    private readonly object _finalPolishSyncRoot = new();
    private readonly List<float> _sampleBuffer = [];
    /// <summary>
    /// Read and written by the worker loop without a lock; StartAsync and StopInternalAsync clear
    /// it.
    /// </summary>
    private readonly List<float> _utteranceBuffer = [];
    /// <summary>
    /// Utterances waiting for the polish pass, oldest first, bounded by MaxQueuedFinalPolishJobs.
    /// </summary>
    private readonly Queue<float[]> _queuedFinalPolishSamples = new();
    /// <summary>
    /// Serializes InitializeAsync, StartAsync, stop and Dispose so that none of them sees a
    /// half-built or half-freed session.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Held for each use of _processor, so the primary native context never runs two transcriptions
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _processorLock = new(1, 1);
    /// <summary>
    /// Same rule for _quickProcessor, which interim and draft-final passes share.
    /// </summary>
    private readonly SemaphoreSlim _quickProcessorLock = new(1, 1);

    /// <summary>
    /// Null when polish is off or both paths are equal; CreateProcessor then builds from
    /// _quickFactory.
    /// </summary>
    private WhisperFactory? _factory;
    private WhisperFactory? _quickFactory;
    private WhisperProcessor? _processor;
    private WhisperProcessor? _quickProcessor;
    /// <summary>
    /// Linked to the token given to StartAsync; each background task checks it, and
    /// StopInternalAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private Task? _workerTask;
    /// <summary>
    /// Together with the settings fields below, compared by InitializeAsync to skip a reload when
    /// nothing changed.
    /// </summary>
    private string _loadedModelPath = string.Empty;
    private string _loadedQuickModelPath = string.Empty;
    private string _loadedRuntimeName = string.Empty;
    private string _language = "auto";
    private string _quickLanguage = "auto";
    private string _modelDisplayName = string.Empty;
    private string _quickModelDisplayName = string.Empty;
    private string _initialPrompt = string.Empty;
    private bool _translateToEnglish;
    private bool _quickTranslateToEnglish;
    private bool _enableFinalPolish;
    /// <summary>
    /// Last interim text published, or reused as the finished caption; used for duplicate checks.
    /// </summary>
    private string _lastInterimCaption = string.Empty;
    /// <summary>
    /// Last draft-final text published; a draft equal to it is not published again.
    /// </summary>
    private string _lastPromotedInterimCaption = string.Empty;
    /// <summary>
    /// Last polished text; interim and draft text equal to it are suppressed.
    /// </summary>
    private string _lastFinalCaption = string.Empty;
    /// <summary>
    /// Newest quick window waiting while a quick transcription runs; a newer window replaces it, so
    /// older ones are skipped.
    /// </summary>
    private float[]? _latestQueuedQuickSamples;
    /// <summary>
    /// 1 while a quick transcription task runs, else 0; set and cleared with Interlocked.
    /// </summary>
    private int _quickTranscriptionInFlight;
    /// <summary>
    /// 1 while the polish worker task runs, so only one drains the queue.
    /// </summary>
    private int _finalPolishWorkerInFlight;
    private int _interimPromotionRevision;
    /// <summary>
    /// MinValue means the silence timer is off, which ShouldFinalizeUtterance reads as "do not
    /// finalize on silence".
    /// </summary>
    private DateTimeOffset _lastSpeechAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSpeechActivityAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Earliest time the loop may take the next quick window; MinValue lets one go at once.
    /// </summary>
    private DateTimeOffset _nextQuickCaptionAt = DateTimeOffset.MinValue;
    /// <summary>
    /// False until a chunk crosses the RMS threshold; until then, drained chunks are thrown away.
    /// </summary>
    private bool _utteranceHasSpeech;

    public event EventHandler<TranscriptionTextEventArgs>? InterimTextReceived;
    public event EventHandler<TranscriptionTextEventArgs>? FinalTextReceived;
    public event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    public string Name => "Local Whisper";

    public bool IsRunning { get; private set; }

    /// <summary>
    /// All paths and options are resolved before the lock is taken, so waiting for the lock adds no
    /// file checks. Failures are reported through StatusChanged and are not thrown to the caller.
    /// </summary>
    public async Task InitializeAsync(
        LocalModelInfo model,
        string modelPath,
        TranscriptionProviderOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var hasPrimaryModel = !string.IsNullOrWhiteSpace(modelPath) && File.Exists(modelPath);
        var hasRealtimeModel = !string.IsNullOrWhiteSpace(options?.RealtimeModelPath) && File.Exists(options.RealtimeModelPath);
        // Neither file exists, so the call reports an error and returns without stopping or
        // changing the loaded session.
        if (!hasPrimaryModel && !hasRealtimeModel)
        {
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Local Whisper realtime model is not downloaded yet.", isError: true));
            return;
        }

        // Polish needs the primary file, so the option is ignored when only the realtime model
        // exists.
        var enableFinalPolish = (options?.EnableFinalPolish ?? false) && hasPrimaryModel;
        // Each path falls back to the other: with only the primary model, both processors load it;
        // with only the realtime model, both paths resolve to it.
        var resolvedQuickPath = hasRealtimeModel
            ? Path.GetFullPath(options!.RealtimeModelPath!)
            : Path.GetFullPath(modelPath);
        var resolvedPath = hasPrimaryModel
            ? Path.GetFullPath(modelPath)
            : resolvedQuickPath;
        // Model info for the quick processor, used for its language and translation rules.
        var resolvedModel = hasRealtimeModel ? options?.RealtimeModel ?? model : model;
        var resolvedModelDisplayName = model?.DisplayName ?? Path.GetFileNameWithoutExtension(resolvedPath);
        var resolvedQuickModelDisplayName = resolvedModel?.DisplayName ?? Path.GetFileNameWithoutExtension(resolvedQuickPath);
        // With polish on, the primary processor follows the primary model's language; otherwise it
        // follows the realtime model, like the quick processor.
        var resolvedLanguage = enableFinalPolish
            ? ResolveLanguage(options?.InputLanguage, model)
            : ResolveLanguage(options?.InputLanguage, resolvedModel);
        var resolvedQuickLanguage = ResolveLanguage(options?.InputLanguage, resolvedModel);
        // Translation needs a multilingual model; .en models have SourceLanguage English and stay
        // untranslated.
        var resolvedTranslateToEnglish = enableFinalPolish
            && (options?.TranslateToEnglish ?? false)
            && IsMultilingualModel(model);
        var resolvedQuickTranslateToEnglish = (options?.TranslateToEnglish ?? false) && IsMultilingualModel(resolvedModel);
        var resolvedInitialPrompt = NormalizeInitialPrompt(options?.InitialPrompt);

        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            // Any running session is cancelled without waiting for its worker; the processor locks
            // taken later in DisposeProcessor let in-flight transcriptions finish first.
            await StopInternalAsync(waitForWorker: false);

            // A loaded quick processor with identical settings is kept, and the call only reports
            // ready again.
            if (_quickProcessor is not null
                && string.Equals(_loadedModelPath, resolvedPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_loadedQuickModelPath, resolvedQuickPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_language, resolvedLanguage, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_quickLanguage, resolvedQuickLanguage, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_modelDisplayName, resolvedModelDisplayName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_quickModelDisplayName, resolvedQuickModelDisplayName, StringComparison.OrdinalIgnoreCase)
                && _translateToEnglish == resolvedTranslateToEnglish
                && _quickTranslateToEnglish == resolvedQuickTranslateToEnglish
                && _enableFinalPolish == enableFinalPolish
                && string.Equals(_initialPrompt, resolvedInitialPrompt, StringComparison.Ordinal))
            {
                StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs(BuildReadyStatus(resolvedQuickPath, resolvedPath, null), isError: false));
                return;
            }

            // The CUDA checks and load order must come before the factories are created, and the
            // settings fields must be set before CreateProcessor reads them.
            DisposeProcessor();
            EnsureCudaRuntimeAvailable();
            ApplyCudaOnlyRuntimeOrder();

            _language = resolvedLanguage;
            _quickLanguage = resolvedQuickLanguage;
            _modelDisplayName = resolvedModelDisplayName;
            _quickModelDisplayName = resolvedQuickModelDisplayName;
            _translateToEnglish = resolvedTranslateToEnglish;
            _quickTranslateToEnglish = resolvedQuickTranslateToEnglish;
            _enableFinalPolish = enableFinalPolish;
            _initialPrompt = resolvedInitialPrompt;
            _quickFactory = WhisperFactory.FromPath(resolvedQuickPath);
            // A second factory is opened only when polish runs on a different file; otherwise
            // CreateProcessor reuses the quick factory for the primary processor.
            _factory = enableFinalPolish
                && !string.Equals(resolvedPath, resolvedQuickPath, StringComparison.OrdinalIgnoreCase)
                    ? WhisperFactory.FromPath(resolvedPath)
                    : null;
            // The primary processor gets 128 tokens per segment and the quick one gets 48.
            _processor = enableFinalPolish ? CreateProcessor(maxTokensPerSegment: 128, useQuickProcessor: false) : null;
            _quickProcessor = CreateProcessor(maxTokensPerSegment: 48, useQuickProcessor: true);
            _loadedModelPath = resolvedPath;
            _loadedQuickModelPath = resolvedQuickPath;
            _loadedRuntimeName = GetLoadedRuntimeName();
            // The check runs after the processors exist, and the throw lands in the catch below,
            // which frees everything just built.
            if (!IsCudaNativeModuleLoaded())
            {
                throw new InvalidOperationException($"NVIDIA CUDA runtime is required, but Whisper loaded {_loadedRuntimeName}. Install the ELC CUDA runtime and restart Event Live Captions.");
            }

            await WarmUpProcessorAsync(cancellationToken);
            // Example: translation requested with an English-only model leaves _translateToEnglish
            // false, so the ready message gets the note that translation is disabled.
            var languageMode = _translateToEnglish
                ? " Translating non-English speech to English."
                : (options?.TranslateToEnglish ?? false)
                    ? " Selected .en model transcribes English only; translation disabled."
                    : string.Empty;
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs(BuildReadyStatus(resolvedQuickPath, resolvedPath, languageMode), isError: false));
        }
        catch (Exception ex)
        {
            // Any failure, including a missing CUDA file, leaves no processor loaded, so a later
            // StartAsync reports that no realtime model is loaded.
            DisposeProcessor();
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Local Whisper failed to load model: {ex.Message}", isError: true));
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Starting needs a loaded quick processor; the primary processor is optional. A second call
    /// while running does nothing.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            if (_quickProcessor is null)
            {
                IsRunning = false;
                StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Local Whisper cannot start because no realtime model is loaded.", isError: true));
                return;
            }

            if (IsRunning)
            {
                return;
            }

            // All per-session state is reset before the worker starts, so captions and queued
            // audio from an earlier session cannot leak into this one.
            lock (_syncRoot)
            {
                _sampleBuffer.Clear();
            }

            _utteranceBuffer.Clear();
            _lastInterimCaption = string.Empty;
            _lastPromotedInterimCaption = string.Empty;
            _lastFinalCaption = string.Empty;
            _lastSpeechAt = DateTimeOffset.MinValue;
            _lastSpeechActivityAt = DateTimeOffset.MinValue;
            _nextQuickCaptionAt = DateTimeOffset.MinValue;
            lock (_quickSyncRoot)
            {
                _latestQueuedQuickSamples = null;
            }

            lock (_finalPolishSyncRoot)
            {
                _queuedFinalPolishSamples.Clear();
            }

            Interlocked.Exchange(ref _quickTranscriptionInFlight, 0);
            Interlocked.Exchange(ref _finalPolishWorkerInFlight, 0);
            Interlocked.Exchange(ref _interimPromotionRevision, 0);

            _utteranceHasSpeech = false;
            // Linking to the caller's token means cancelling that token also stops the worker and
            // all background transcriptions.
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            IsRunning = true;
            _workerTask = Task.Run(() => ProcessLoopAsync(_runCancellation.Token), _runCancellation.Token);
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Local Whisper listening in realtime mode.", isError: false));
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Called from the audio source; it is synchronous and never waits for transcription. Buffers
    /// arriving while stopped, at a rate other than 16 kHz or with a sample width other than 16
    /// bits are dropped.
    /// </summary>
    public Task PushAudioAsync(AudioBufferAvailableEventArgs audio, CancellationToken cancellationToken = default)
    {
        if (!IsRunning || audio.Format.SampleRate != RequiredSampleRate || audio.Format.BitsPerSample != 16)
        {
            return Task.CompletedTask;
        }

        var samples = ConvertPcm16ToFloat(audio.Buffer, audio.BytesRecorded, audio.Format.Channels);
        if (samples.Length == 0)
        {
            return Task.CompletedTask;
        }

        lock (_syncRoot)
        {
            _sampleBuffer.AddRange(samples);
            // Example: if the loop falls behind and 31 s are buffered, the first 16000 samples (1
            // s) are removed, so transcription keeps only the newest 30 s.
            if (_sampleBuffer.Count > MaximumBufferedSamples)
            {
                _sampleBuffer.RemoveRange(0, _sampleBuffer.Count - MaximumBufferedSamples);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike InitializeAsync and Dispose, this waits for the worker loop to exit before clearing
    /// state.
    /// </summary>
    public Task StopAsync()
    {
        return StopWithLifecycleLockAsync();
    }

    /// <summary>
    /// The worker is cancelled without being awaited; DisposeProcessor then blocks until any
    /// running transcription releases its processor lock. The semaphores are disposed last, after
    /// the lifecycle lock is released.
    /// </summary>
    public void Dispose()
    {
        _lifecycleLock.Wait();
        try
        {
            StopInternalAsync(waitForWorker: false).GetAwaiter().GetResult();
            DisposeProcessor();
        }
        finally
        {
            _lifecycleLock.Release();
        }

        _lifecycleLock.Dispose();
        _quickProcessorLock.Dispose();
        _processorLock.Dispose();
    }

    /// <summary>
    /// On each 15 ms tick the loop drains input, then either finalizes the utterance or, if due,
    /// takes a quick window. Transcriptions run on separate tasks, so the loop itself never waits
    /// for the model.
    /// </summary>
    private async Task ProcessLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(LoopDelay, cancellationToken);
                var samples = TakePendingSamples();
                if (samples.Length > 0)
                {
                    AddSamplesToUtterance(samples);
                }

                // Nothing is transcribed until speech is detected and at least 0.5 s has gathered.
                if (!_utteranceHasSpeech || _utteranceBuffer.Count < QuickMinimumSamples)
                {
                    continue;
                }

                var now = DateTimeOffset.Now;
                // Finalizing comes before quick captions, so no quick window is taken on the tick
                // that ends an utterance.
                if (ShouldFinalizeUtterance(now))
                {
                    // The draft caption must be read before TakeFinalUtterance clears
                    // _lastInterimCaption.
                    var draftFinalCaption = TakeDraftFinalCaption();
                    var finalUtterance = TakeFinalUtterance();
                    if (finalUtterance.Length > 0)
                    {
                        // Both passes get the same array, which neither of them changes.
                        StartDraftFinalTranscription(finalUtterance, draftFinalCaption, cancellationToken);
                        if (_enableFinalPolish)
                        {
                            StartFinalTranscription(finalUtterance, cancellationToken);
                        }
                    }

                    continue;
                }

                // Quick windows are taken at most every 180 ms; the deadline is set even when the
                // window is empty.
                if (now >= _nextQuickCaptionAt)
                {
                    var quickWindow = TakeQuickCaptionWindow();
                    _nextQuickCaptionAt = now + QuickCaptionInterval;
                    if (quickWindow.Length > 0)
                    {
                        StartQuickTranscription(quickWindow, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The error is reported and the loop pauses 1 s; this delay ignores cancellation,
                // so a stop can wait up to that long.
                StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Local Whisper error: {ex.Message}", isError: true));
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Takes all pending input under the lock and leaves the shared buffer empty, so PushAudioAsync
    /// holds the lock only briefly.
    /// </summary>
    private float[] TakePendingSamples()
    {
        lock (_syncRoot)
        {
            if (_sampleBuffer.Count == 0)
            {
                return [];
            }

            var samples = _sampleBuffer.ToArray();
            _sampleBuffer.Clear();
            return samples;
        }
    }

    /// <summary>
    /// RMS is measured over the whole drained chunk (about 15 ms of audio or more). Once speech
    /// starts, every later chunk is kept, silent ones too, until the utterance is taken.
    /// </summary>
    private void AddSamplesToUtterance(float[] samples)
    {
        if (CalculateRms(samples) >= SpeechRmsThreshold)
        {
            _utteranceHasSpeech = true;
            _lastSpeechAt = DateTimeOffset.Now;
            _lastSpeechActivityAt = _lastSpeechAt;
        }

        if (!_utteranceHasSpeech)
        {
            return;
        }

        _utteranceBuffer.AddRange(samples);
        if (_utteranceBuffer.Count > MaximumUtteranceSamples)
        {
            _lastSpeechAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Example: 1 s buffered (16000 samples) with the last loud chunk 400 ms ago gives true; 0.6 s
    /// buffered gives false whatever the silence; 8 s or more gives true at once.
    /// </summary>
    private bool ShouldFinalizeUtterance(DateTimeOffset now)
    {
        if (_utteranceBuffer.Count < FinalMinimumSamples)
        {
            return false;
        }

        if (_utteranceBuffer.Count >= MaximumUtteranceSamples)
        {
            return true;
        }

        return _lastSpeechAt != DateTimeOffset.MinValue && now - _lastSpeechAt >= SilenceToFinalize;
    }

    /// <summary>
    /// Copies the trailing window without removing it. Example: a 3 s utterance (48000 samples)
    /// gives start 25600 and 22400 samples.
    /// </summary>
    private float[] TakeQuickCaptionWindow()
    {
        if (_utteranceBuffer.Count < QuickMinimumSamples)
        {
            return [];
        }

        var windowSize = Math.Min(_utteranceBuffer.Count, QuickWindowSamples);
        var start = _utteranceBuffer.Count - windowSize;
        return _utteranceBuffer.GetRange(start, windowSize).ToArray();
    }

    private string TakeDraftFinalCaption()
    {
        // The last interim text is set again from the promoted draft after an utterance is
        // taken, so text equal to that draft belongs to the previous utterance and is not reused.
        var caption = NormalizeCaption(_lastInterimCaption);
        return IsDuplicateDraftFinal(caption) ? string.Empty : caption;
    }

    /// <summary>
    /// Takes the whole utterance and resets speech detection, the silence timer, the quick deadline
    /// and the interim text for the next utterance.
    /// </summary>
    private float[] TakeFinalUtterance()
    {
        if (_utteranceBuffer.Count == 0)
        {
            return [];
        }

        var samples = _utteranceBuffer.ToArray();
        _utteranceBuffer.Clear();
        _utteranceHasSpeech = false;
        _lastSpeechAt = DateTimeOffset.MinValue;
        _nextQuickCaptionAt = DateTimeOffset.MinValue;
        _lastInterimCaption = string.Empty;
        return samples;
    }

    /// <summary>
    /// At most one quick transcription runs. If one is busy, this window replaces any waiting one,
    /// so after each pass only the newest window is transcribed.
    /// </summary>
    private void StartQuickTranscription(float[] samples, CancellationToken cancellationToken)
    {
        if (Interlocked.CompareExchange(ref _quickTranscriptionInFlight, 1, 0) != 0)
        {
            lock (_quickSyncRoot)
            {
                _latestQueuedQuickSamples = samples;
            }

            return;
        }

        // CancellationToken.None makes the task body, and so the finally that clears the flag,
        // always run.
        _ = Task.Run(async () =>
        {
            try
            {
                var nextSamples = samples;
                while (!cancellationToken.IsCancellationRequested)
                {
                    await TranscribeQuickAsync(nextSamples, cancellationToken);
                    lock (_quickSyncRoot)
                    {
                        if (_latestQueuedQuickSamples is null)
                        {
                            break;
                        }

                        nextSamples = _latestQueuedQuickSamples;
                        _latestQueuedQuickSamples = null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Local Whisper quick caption skipped: {ex.Message}", isError: true));
                }
            }
            finally
            {
                // The flag is cleared before the waiting slot is checked again, so a window stored
                // after the loop's last check is picked up here instead of being lost.
                Interlocked.Exchange(ref _quickTranscriptionInFlight, 0);
                float[]? queuedSamples;
                lock (_quickSyncRoot)
                {
                    queuedSamples = _latestQueuedQuickSamples;
                    _latestQueuedQuickSamples = null;
                }

                if (queuedSamples is not null && !cancellationToken.IsCancellationRequested)
                {
                    StartQuickTranscription(queuedSamples, cancellationToken);
                }
            }
        }, CancellationToken.None);
    }

    private void PublishDraftFinal(string caption)
    {
        caption = NormalizeCaption(caption);
        if (string.IsNullOrWhiteSpace(caption) || IsDuplicateFinal(caption) || IsDuplicateDraftFinal(caption))
        {
            return;
        }

        _lastPromotedInterimCaption = caption;
        FinalTextReceived?.Invoke(this, new TranscriptionTextEventArgs(caption, isFinal: true, latencyMilliseconds: 0, isDraft: true));
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Historical caption updated from realtime text.", isError: false));
    }

    /// <summary>
    /// Fire-and-forget: errors are reported as status unless the session was cancelled.
    /// </summary>
    private void StartDraftFinalTranscription(float[] samples, string draftCaption, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await TranscribeDraftFinalAsync(samples, draftCaption, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Local Whisper realtime history skipped: {ex.Message}", isError: true));
                }
            }
        }, CancellationToken.None);
    }

    private async Task TranscribeDraftFinalAsync(float[] samples, string draftCaption, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // An interim caption already shown is reused as the finished caption; the utterance is
        // transcribed again when no interim text exists, or when polish is off and the utterance
        // is longer than the 1.4 s window the interim text came from.
        var finalCaption = !_enableFinalPolish && samples.Length > QuickWindowSamples
            ? string.Empty
            : NormalizeCaption(draftCaption);
        if (string.IsNullOrWhiteSpace(finalCaption))
        {
            // Unlike interim passes, this waits for the quick processor lock, so a finished
            // utterance is not skipped while a quick window runs.
            finalCaption = await TranscribeSamplesAsync(samples, cancellationToken, waitForProcessor: true, useQuickProcessor: true);
        }

        // Nothing is published if a polished caption with the same text was already sent.
        if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(finalCaption) || IsDuplicateFinal(finalCaption))
        {
            return;
        }

        // Setting the interim text as well stops a later quick pass from republishing the same
        // words as interim text.
        _lastPromotedInterimCaption = finalCaption;
        _lastInterimCaption = finalCaption;
        var latency = stopwatch.Elapsed.TotalMilliseconds;
        FinalTextReceived?.Invoke(this, new TranscriptionTextEventArgs(finalCaption, isFinal: true, latencyMilliseconds: latency, isDraft: true));
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Historical caption drafted in {latency:0} ms.", isError: false));
    }

    /// <summary>
    /// Example: with 8 utterances queued, the oldest is dropped before this one is added, so a slow
    /// polish pass loses old work, not new.
    /// </summary>
    private void StartFinalTranscription(float[] samples, CancellationToken cancellationToken)
    {
        lock (_finalPolishSyncRoot)
        {
            while (_queuedFinalPolishSamples.Count >= MaxQueuedFinalPolishJobs)
            {
                _queuedFinalPolishSamples.Dequeue();
            }

            _queuedFinalPolishSamples.Enqueue(samples);
        }

        EnsureFinalPolishWorker(cancellationToken);
    }

    private void EnsureFinalPolishWorker(CancellationToken cancellationToken)
    {
        // A worker is already draining the queue; it will reach this job, so only a status is
        // sent.
        if (Interlocked.CompareExchange(ref _finalPolishWorkerInFlight, 1, 0) != 0)
        {
            StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Polish queued behind live captions.", isError: false));
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ProcessFinalPolishQueueAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Local Whisper final caption skipped: {ex.Message}", isError: true));
                }
            }
            finally
            {
                // As with quick captions, the queue is checked again after the flag clears, so a
                // job enqueued while the worker was exiting still gets a worker.
                Interlocked.Exchange(ref _finalPolishWorkerInFlight, 0);
                bool hasQueuedJob;
                lock (_finalPolishSyncRoot)
                {
                    hasQueuedJob = _queuedFinalPolishSamples.Count > 0;
                }

                if (hasQueuedJob && !cancellationToken.IsCancellationRequested)
                {
                    EnsureFinalPolishWorker(cancellationToken);
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Handles one utterance per cycle and returns once the queue is empty or cancellation is
    /// requested.
    /// </summary>
    private async Task ProcessFinalPolishQueueAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await WaitForFinalPolishSlotAsync(cancellationToken);

            float[]? samples = null;
            lock (_finalPolishSyncRoot)
            {
                if (_queuedFinalPolishSamples.Count > 0)
                {
                    samples = _queuedFinalPolishSamples.Dequeue();
                }
            }

            if (samples is null || samples.Length == 0)
            {
                return;
            }

            await TranscribeFinalAsync(samples, cancellationToken);
        }
    }

    /// <summary>
    /// The polish pass starts only after 120 ms and only while no quick transcription is in flight,
    /// so interim captions get the model time first.
    /// </summary>
    private async Task WaitForFinalPolishSlotAsync(CancellationToken cancellationToken)
    {
        await Task.Delay(FinalPolishYieldDelay, cancellationToken);
        while (!cancellationToken.IsCancellationRequested && Volatile.Read(ref _quickTranscriptionInFlight) != 0)
        {
            await Task.Delay(FinalPolishQuickWaitDelay, cancellationToken);
        }
    }

    /// <summary>
    /// If the quick processor is busy (for example with a draft-final pass), the window is skipped
    /// and nothing is published. Text equal to the last interim or polished caption is also
    /// dropped.
    /// </summary>
    private async Task TranscribeQuickAsync(float[] samples, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var caption = await TranscribeSamplesAsync(samples, cancellationToken, waitForProcessor: false, useQuickProcessor: true);
        if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(caption) || IsDuplicateInterim(caption))
        {
            return;
        }

        _lastInterimCaption = caption;
        Interlocked.Increment(ref _interimPromotionRevision);
        var latency = stopwatch.Elapsed.TotalMilliseconds;
        InterimTextReceived?.Invoke(this, new TranscriptionTextEventArgs(caption, isFinal: false, latencyMilliseconds: latency, isDraft: false));
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs($"Realtime caption in {latency:0} ms.", isError: false));
    }

    /// <summary>
    /// Runs on the primary processor, waiting for its lock; text equal to the last polished caption
    /// is dropped.
    /// </summary>
    private async Task TranscribeFinalAsync(float[] samples, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var caption = await TranscribeSamplesAsync(samples, cancellationToken, waitForProcessor: true, useQuickProcessor: false);
        if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(caption) || IsDuplicateFinal(caption))
        {
            return;
        }

        _lastFinalCaption = caption;
        var latency = stopwatch.Elapsed.TotalMilliseconds;
        FinalTextReceived?.Invoke(this, new TranscriptionTextEventArgs(caption, isFinal: true, latencyMilliseconds: latency, isDraft: false));
        StatusChanged?.Invoke(this, new ProviderStatusChangedEventArgs("Polish pass completed after live output.", isError: false));
    }

    /// <summary>
    /// Returns empty when the chosen processor is not loaded, or when the lock is busy and
    /// waitForProcessor is false. Example: segments " Hello", "[BLANK_AUDIO]" and "world." become
    /// "Hello world.", because the marker normalizes to empty.
    /// </summary>
    private async Task<string> TranscribeSamplesAsync(
        float[] samples,
        CancellationToken cancellationToken,
        bool waitForProcessor = true,
        bool useQuickProcessor = false)
    {
        var processor = useQuickProcessor ? _quickProcessor : _processor;
        var processorLock = useQuickProcessor ? _quickProcessorLock : _processorLock;
        if (processor is null)
        {
            return string.Empty;
        }

        if (waitForProcessor)
        {
            await processorLock.WaitAsync(cancellationToken);
        }
        else if (!processorLock.Wait(0))
        {
            return string.Empty;
        }

        try
        {
            // A transcription from a stopped session may get the lock only after its processor
            // was disposed, so it ends here instead of using it.
            cancellationToken.ThrowIfCancellationRequested();
            var captions = new List<string>();
            await foreach (var segment in processor.ProcessAsync(samples, cancellationToken))
            {
                var text = NormalizeCaption(segment.Text);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    captions.Add(text);
                }
            }

            return NormalizeCaption(string.Join(" ", captions));
        }
        finally
        {
            processorLock.Release();
        }
    }

    /// <summary>
    /// Sends 0.5 s of zero samples through each loaded processor so that the first real caption
    /// does not pay the native setup cost.
    /// </summary>
    private async Task WarmUpProcessorAsync(CancellationToken cancellationToken)
    {
        try
        {
            var warmupSamples = new float[QuickMinimumSamples];

            if (_quickProcessor is not null)
            {
                await foreach (var _ in _quickProcessor.ProcessAsync(warmupSamples, cancellationToken))
                {
                    // Drain the enumerator so the native context finishes its warmup pass.
                }
            }

            if (_processor is not null)
            {
                await foreach (var _ in _processor.ProcessAsync(warmupSamples, cancellationToken))
                {
                    // Drain the enumerator so the native context finishes its warmup pass.
                }
            }
        }
        catch
        {
            // Warmup is best-effort; failures here are ignored.
        }
    }

    /// <summary>
    /// Each processor falls back to the other factory when its own is null. Threads are
    /// ProcessorCount - 1, capped at 6 and at least 1: 8 cores give 6, and 1 core gives 1.
    /// </summary>
    private WhisperProcessor CreateProcessor(int maxTokensPerSegment, bool useQuickProcessor)
    {
        var factory = useQuickProcessor ? (_quickFactory ?? _factory) : (_factory ?? _quickFactory);
        if (factory is null)
        {
            throw new InvalidOperationException("Whisper factory is not initialized.");
        }

        var language = useQuickProcessor ? _quickLanguage : _language;
        var translateToEnglish = useQuickProcessor ? _quickTranslateToEnglish : _translateToEnglish;
        var builder = factory.CreateBuilder()
            .WithLanguage(language)
            .WithTemperature(0f)
            .WithMaxTokensPerSegment(maxTokensPerSegment)
            .WithThreads(Math.Max(1, Math.Min(Environment.ProcessorCount - 1, 6)));

        if (useQuickProcessor)
        {
            // Quick passes use no earlier context, produce a single segment, and get the short
            // prompt.
            builder = builder.WithNoContext().WithSingleSegment().WithPrompt(BuildQuickPrompt());
        }
        else
        {
            // The primary processor keeps up to 128 earlier text tokens as context and carries the
            // user prompt when one is set.
            builder = builder.WithMaxLastTextTokens(128);
            if (!string.IsNullOrWhiteSpace(_initialPrompt))
            {
                builder = builder.WithPrompt(_initialPrompt).WithCarryInitialPrompt(carryInitialPrompt: true);
            }
        }

        if (translateToEnglish)
        {
            builder = builder.WithTranslate();
        }

        return builder.Build();
    }

    /// <summary>
    /// Produces one of three forms: live only, hybrid with two different files, or one file used
    /// for both live and history.
    /// </summary>
    private string BuildReadyStatus(string quickModelPath, string polishModelPath, string? languageMode)
    {
        var quickName = Path.GetFileName(quickModelPath);
        var polishName = Path.GetFileName(polishModelPath);
        var sameModel = string.Equals(quickModelPath, polishModelPath, StringComparison.OrdinalIgnoreCase);
        var modelStatus = !_enableFinalPolish
            ? $"Local Whisper LIVE ready: {quickName}"
            : !sameModel
                ? $"Hybrid ready: live {_quickModelDisplayName} ({quickName}), final polish {_modelDisplayName} ({polishName})"
                : $"Large-primary ready: live and history {_quickModelDisplayName}";

        return $"{modelStatus} using {_loadedRuntimeName}.{languageMode ?? string.Empty}";
    }

    private string BuildQuickPrompt()
    {
        // Without a user prompt, quick passes get a fixed English captioning prompt.
        if (string.IsNullOrWhiteSpace(_initialPrompt))
        {
            return "Accurate live English captions. Preserve names, companies, numbers, acronyms, and technical terms.";
        }

        return _initialPrompt.Length > 450 ? _initialPrompt[..450] : _initialPrompt;
    }

    /// <summary>
    /// Trims, collapses each whitespace run to one space and caps at 900 characters. Example: "
    /// Acme\n\n  Corp " becomes "Acme Corp".
    /// </summary>
    private static string NormalizeInitialPrompt(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return string.Empty;
        }

        prompt = System.Text.RegularExpressions.Regex.Replace(prompt.Trim(), @"\s+", " ");
        return prompt.Length > 900 ? prompt[..900] : prompt;
    }

    private async Task StopWithLifecycleLockAsync()
    {
        await _lifecycleLock.WaitAsync();
        try
        {
            await StopInternalAsync(waitForWorker: true);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Background transcription tasks are not awaited; they see the cancelled token and do not
    /// publish. _lastFinalCaption and the polish queue survive here and are cleared by StartAsync.
    /// </summary>
    private async Task StopInternalAsync(bool waitForWorker)
    {
        _runCancellation?.Cancel();
        if (waitForWorker && _workerTask is not null)
        {
            try
            {
                await _workerTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _runCancellation?.Dispose();
        _runCancellation = null;
        _workerTask = null;
        IsRunning = false;
        lock (_syncRoot)
        {
            _sampleBuffer.Clear();
        }

        _utteranceBuffer.Clear();
        _utteranceHasSpeech = false;
        _lastInterimCaption = string.Empty;
        _lastPromotedInterimCaption = string.Empty;
        lock (_quickSyncRoot)
        {
            _latestQueuedQuickSamples = null;
        }

        Interlocked.Exchange(ref _quickTranscriptionInFlight, 0);
        Interlocked.Increment(ref _interimPromotionRevision);
    }

    private void DisposeProcessor()
    {
        // Both processor locks are held while the processors go, so a background transcription
        // still running on the stopped session finishes before its native context is freed.
        _processorLock.Wait();
        _quickProcessorLock.Wait();
        try
        {
            _processor?.Dispose();
            _processor = null;
            _quickProcessor?.Dispose();
            _quickProcessor = null;
        }
        finally
        {
            _quickProcessorLock.Release();
            _processorLock.Release();
        }

        // Factories are freed only after both processors built from them are gone.
        _quickFactory?.Dispose();
        _quickFactory = null;
        _factory?.Dispose();
        _factory = null;
        _loadedModelPath = string.Empty;
        _loadedQuickModelPath = string.Empty;
        _loadedRuntimeName = string.Empty;
        _enableFinalPolish = false;
    }

    /// <summary>
    /// Clears any custom library path and allows only the CUDA runtime, before InitializeAsync
    /// creates the factories.
    /// </summary>
    private static void ApplyCudaOnlyRuntimeOrder()
    {
        RuntimeOptions.LibraryPath = null;
        RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cuda];
    }

    /// <summary>
    /// Prefers the actual loaded module file, CUDA before CPU, and falls back to the library
    /// reported by RuntimeOptions.
    /// </summary>
    private static string GetLoadedRuntimeName()
    {
        var gpuModulePath = GetLoadedNativeModulePath("ggml-cuda-whisper.dll");
        if (!string.IsNullOrWhiteSpace(gpuModulePath))
        {
            return $"NVIDIA CUDA GPU ({gpuModulePath})";
        }

        var cpuModulePath = GetLoadedNativeModulePath("ggml-cpu-whisper.dll");
        if (!string.IsNullOrWhiteSpace(cpuModulePath))
        {
            return $"CPU runtime ({cpuModulePath})";
        }

        return RuntimeOptions.LoadedLibrary?.ToString() switch
        {
            "Cuda" => "NVIDIA CUDA GPU",
            "Cpu" => "CPU runtime",
            var library => library ?? "automatic runtime"
        };
    }

    /// <summary>
    /// Every file in RequiredCudaNativeFiles must be found in some candidate directory; the error
    /// lists all missing files at once.
    /// </summary>
    private static void EnsureCudaRuntimeAvailable()
    {
        var externalLibraryPath = Environment.GetEnvironmentVariable(ExternalCudaLibraryPathVariable);
        var missingFiles = RequiredCudaNativeFiles
            .Where(file => !FindNativeDependency(file))
            .ToArray();
        if (missingFiles.Length > 0)
        {
            throw new InvalidOperationException($"NVIDIA CUDA runtime is required for Local Whisper. Missing: {string.Join(", ", missingFiles)}. Use Download CUDA Runtime, then restart Event Live Captions.");
        }

        if (!string.IsNullOrWhiteSpace(externalLibraryPath) && !File.Exists(externalLibraryPath))
        {
            throw new InvalidOperationException($"NVIDIA CUDA runtime path is configured but missing: {externalLibraryPath}");
        }
    }

    private static bool IsCudaNativeModuleLoaded()
    {
        return !string.IsNullOrWhiteSpace(GetLoadedNativeModulePath("ggml-cuda-whisper.dll"));
    }

    /// <summary>
    /// The name is used as an EnumerateFiles pattern, so a plain file name matches that file only.
    /// The search covers the app folder, its runtimes subfolders, each PATH entry and each toolkit
    /// version's bin folder.
    /// </summary>
    private static bool FindNativeDependency(string searchPattern)
    {
        var candidateDirectories = new List<string>
        {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "runtimes", "cuda", "win-x64"),
            Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64")
        };

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        candidateDirectories.AddRange(path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        var toolkitRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA GPU Computing Toolkit", "CUDA");
        if (Directory.Exists(toolkitRoot))
        {
            candidateDirectories.AddRange(Directory.GetDirectories(toolkitRoot).Select(directory => Path.Combine(directory, "bin")));
        }

        foreach (var candidateDirectory in candidateDirectories)
        {
            // PATH entries may be quoted or contain variables such as %SystemRoot%, so they are
            // unquoted and expanded before the check.
            var expandedDirectory = Environment.ExpandEnvironmentVariables(candidateDirectory.Trim('"'));
            try
            {
                if (Directory.Exists(expandedDirectory) && Directory.EnumerateFiles(expandedDirectory, searchPattern).Any())
                {
                    return true;
                }
            }
            catch
            {
                // An invalid or inaccessible PATH entry is skipped.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the full path of the first loaded module with this name, or null when none matches
    /// or the module list cannot be read.
    /// </summary>
    private static string? GetLoadedNativeModulePath(string moduleName)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            foreach (ProcessModule module in process.Modules)
            {
                if (string.Equals(module.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    return module.FileName;
                }
            }
        }
        catch
        {
            // Diagnostics should not keep the provider from loading.
        }

        return null;
    }

    /// <summary>
    /// Comparisons ignore case, so "Hello" and "hello" count as the same caption.
    /// </summary>
    private bool IsDuplicateInterim(string caption)
        => string.Equals(caption, _lastInterimCaption, StringComparison.OrdinalIgnoreCase)
            || string.Equals(caption, _lastFinalCaption, StringComparison.OrdinalIgnoreCase);

    private bool IsDuplicateFinal(string caption)
        => string.Equals(caption, _lastFinalCaption, StringComparison.OrdinalIgnoreCase);

    private bool IsDuplicateDraftFinal(string caption)
        => string.Equals(caption, _lastPromotedInterimCaption, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Downmixes interleaved 16-bit little-endian PCM by averaging channels into the -1..1 range.
    /// Example: stereo frame left 16384, right 0 gives (0.5 + 0) / 2 = 0.25. A trailing partial
    /// frame is ignored, and a channel count of zero or less is read as mono.
    /// </summary>
    private static float[] ConvertPcm16ToFloat(byte[] buffer, int bytesRecorded, int channels)
    {
        if (channels <= 0)
        {
            channels = 1;
        }

        var sampleCount = bytesRecorded / 2 / channels;
        var result = new float[sampleCount];
        var offset = 0;
        for (var i = 0; i < sampleCount; i++)
        {
            var value = 0f;
            for (var channel = 0; channel < channels; channel++)
            {
                if (offset + 1 >= bytesRecorded)
                {
                    break;
                }

                value += BitConverter.ToInt16(buffer, offset) / 32768f;
                offset += 2;
            }

            result[i] = value / channels;
        }

        return result;
    }

    /// <summary>
    /// Sums squares in double; an empty input returns 0, which never counts as speech.
    /// </summary>
    private static float CalculateRms(IReadOnlyList<float> samples)
    {
        if (samples.Count == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var i = 0; i < samples.Count; i++)
        {
            sum += samples[i] * samples[i];
        }

        return (float)Math.Sqrt(sum / samples.Count);
    }

    /// <summary>
    /// Collapses whitespace to single spaces and maps captions that are only a non-speech marker to
    /// empty.
    /// </summary>
    private static string NormalizeCaption(string text)
    {
        var caption = string.Join(' ', text.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        return IsNonSpeechCaption(caption) ? string.Empty : caption;
    }

    private static bool IsNonSpeechCaption(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var normalized = new string(text.ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : ' ').ToArray());
        normalized = string.Join(' ', normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The whole caption must match. "[BLANK_AUDIO]" becomes "blank audio" and "(Music)"
        // becomes "music", both dropped, while "music is great" stays.
        return normalized is "blank audio" or "blankaudio" or "blank" or "music" or "noise" or "silence" or "inaudible";
    }

    /// <summary>
    /// English-only models always get "en". An explicit language other than Auto is mapped;
    /// otherwise the model's source language is used. Example: Spanish model with Auto gives "es";
    /// a null model with Auto gives "auto".
    /// </summary>
    private static string ResolveLanguage(string? requestedLanguage, LocalModelInfo? model)
    {
        if (!IsMultilingualModel(model))
        {
            return "en";
        }

        if (!string.IsNullOrWhiteSpace(requestedLanguage)
            && !string.Equals(requestedLanguage, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            return ToWhisperLanguage(requestedLanguage);
        }

        return model is null ? "auto" : ToWhisperLanguage(model.SourceLanguage);
    }

    /// <summary>
    /// Matching is case-sensitive on these five names; anything else, Italian for example, gives
    /// "auto".
    /// </summary>
    private static string ToWhisperLanguage(string language)
        => language switch
        {
            "English" => "en",
            "Spanish" => "es",
            "French" => "fr",
            "Portuguese" => "pt",
            "German" => "de",
            _ => "auto"
        };

    /// <summary>
    /// A null model counts as multilingual; only a source language of English, in any case, marks a
    /// model English-only.
    /// </summary>
    private static bool IsMultilingualModel(LocalModelInfo? model)
        => model is null || !string.Equals(model.SourceLanguage, "English", StringComparison.OrdinalIgnoreCase);
}

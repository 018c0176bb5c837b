/*
 * Tests the transcription and translation providers and the local model catalogue, using real
 * files in a temporary folder. The mock provider is started and stopped while its events go into a
 * concurrent queue, because its loop raises them off the test thread. Model tests read the
 * built-in catalogue, place files where GetState looks, and download from a local HTTP server over
 * a served folder. The local realtime and translation providers are initialised with missing or
 * placeholder model paths, and their StatusChanged reports are recorded in order.
 */
using System.Collections.Concurrent;
using EventLiveCaptions.Core.Models;
using EventLiveCaptions.Stubs;
using EventLiveCaptions.Transcription.Providers;
using EventLiveCaptions.Translation.Providers;

namespace EventLiveCaptions.Tests;

public sealed class MockTranscriptionProviderTests
{
    [Fact]
    public async Task StartRaisesAnInterimThenAFinalLineAndStopEndsTheLoop()
    {
        var provider = new MockTranscriptionProvider();
        var events = new ConcurrentQueue<TranscriptionTextEventArgs>();
        // Completed by the final event, so the test waits for the loop instead of sleeping for a
        // fixed time.
        var finalReceived = new TaskCompletionSource();
        provider.InterimTextReceived += (_, args) => events.Enqueue(args);
        provider.FinalTextReceived += (_, args) =>
        {
            events.Enqueue(args);
            finalReceived.TrySetResult();
        };

        await provider.StartAsync();
        // The five-second cap turns a stalled loop into a timeout instead of a hung test.
        await finalReceived.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await provider.StopAsync();

        var received = events.ToArray();
        // The interim event comes before the final one, and both carry the same text.
        Assert.False(received[0].IsFinal);
        Assert.True(received[1].IsFinal);
        Assert.All(received, args => Assert.Equal("Welcome to the Event Live Captions system.", args.Text));
        Assert.False(provider.IsRunning);

        // A loop ended by the caller's token does not leave the provider marked running.
        using var cancellation = new CancellationTokenSource();
        await provider.StartAsync(cancellation.Token);
        cancellation.Cancel();
        // Gives the cancelled loop time to end before the restart.
        await Task.Delay(100);
        var restarted = new TaskCompletionSource();
        // This handler is added only now, so only the restarted loop can complete it. If IsRunning
        // stayed true after cancellation and StartAsync refused, the wait below would time out.
        provider.InterimTextReceived += (_, _) => restarted.TrySetResult();
        await provider.StartAsync();
        await restarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await provider.StopAsync();
    }
}

public sealed class LocalModelServiceTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly LocalModelService _service = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void TheBuiltInCatalogueRanksSpeechModelsAndHoldsTheTranslationEntry()
    {
        var speech = _service.GetCatalog(LocalModelKind.SpeechToText);
        var translation = Assert.Single(_service.GetCatalog(LocalModelKind.Translation));

        // The catalogue order is fixed: 33 speech entries, the two tiny q5_1 entries first,
        // large-v1 last, and exactly one marked recommended.
        Assert.Equal(33, speech.Count);
        Assert.Equal(["whisper-ggml-tiny.en-q5_1", "whisper-ggml-tiny-q5_1"], speech.Take(2).Select(model => model.Id));
        Assert.Equal("whisper-ggml-large-v1", speech[^1].Id);
        Assert.Equal("whisper-ggml-large-v3-turbo-q8_0", Assert.Single(speech, model => model.IsRecommended).Id);
        Assert.Equal("English", speech[0].SourceLanguage);
        // The single translation entry carries no download address.
        Assert.Equal(string.Empty, translation.DownloadUri);
    }

    [Fact]
    public void GetStateLooksUnderTheKindAndModelFolders()
    {
        var model = _service.GetCatalog(LocalModelKind.SpeechToText)[0];
        // GetState looks for root, then the kind name, then the model id, then the model's file
        // name.
        var expectedPath = _folder.Combine("SpeechToText", model.Id, model.FileName);

        Assert.False(_service.GetState(model, _folder.Path).IsDownloaded);
        Directory.CreateDirectory(Path.GetDirectoryName(expectedPath)!);
        File.WriteAllText(expectedPath, "model");

        // Once the file exists, the state equals, by value, one holding the model, that path and
        // true.
        Assert.Equal(new LocalModelState(model, expectedPath, true), _service.GetState(model, _folder.Path));
    }

    [Fact]
    public async Task ADownloadFromTheStandInReportsProgressAndInstallsTheFile()
    {
        var served = Directory.CreateDirectory(_folder.Combine("served")).FullName;
        // The 300,000 random bytes make a truncated or altered copy fail the byte comparison
        // below.
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(Path.Combine(served, "ggml-tiny.bin"), bytes);
        using var stub = new VendorServerStub(served);
        // The catalogue entry is kept, but a with-expression points its address at the local
        // server.
        var model = _service.GetCatalog(LocalModelKind.SpeechToText).Single(m => m.FileName == "ggml-tiny.bin")
            with { DownloadUri = stub.BaseUrl + "/ggml-tiny.bin" };
        // ListProgress records each report on the calling thread, so the last one is already there
        // when DownloadAsync returns.
        var progress = new ListProgress<DownloadProgressInfo>();

        var state = await _service.DownloadAsync(model, _folder.Combine("models"), progress);

        Assert.True(state.IsDownloaded);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(state.LocalPath));
        // No leftover ".download" side file sits next to the installed model.
        Assert.False(File.Exists(state.LocalPath + ".download"));
        Assert.Equal(300_000, progress.Reports[^1].BytesReceived);
        // The last report shows all 300,000 bytes received and 100 percent.
        Assert.Equal(100, progress.Reports[^1].Percent);
    }

    [Fact]
    public async Task TheTranslationEntryRefusesToDownload()
    {
        var model = _service.GetCatalog(LocalModelKind.Translation)[0];

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DownloadAsync(model, _folder.Path));
        // The refusal leaves the target root with no folder or file in it.
        Assert.Empty(Directory.GetFileSystemEntries(_folder.Path));
    }
}

public sealed class LocalWhisperTranscriptionProviderTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly LocalWhisperTranscriptionProvider _provider = new();
    private readonly List<ProviderStatusChangedEventArgs> _statuses = [];

    public LocalWhisperTranscriptionProviderTests()
    {
        _provider.StatusChanged += (_, args) => _statuses.Add(args);
    }

    public void Dispose()
    {
        _provider.Dispose();
        _folder.Dispose();
    }

    /// <summary>
    /// Each read builds a new service and returns the first speech entry.
    /// </summary>
    private static LocalModelInfo Model => new LocalModelService().GetCatalog(LocalModelKind.SpeechToText)[0];

    [Fact]
    public async Task WithoutAModelFileTheStatusSaysItIsNotDownloaded()
    {
        // With no file at the path, exactly one error status is raised.
        await _provider.InitializeAsync(Model, _folder.Combine("missing.bin"));

        var status = Assert.Single(_statuses);
        Assert.True(status.IsError);
        Assert.Equal("Local Whisper realtime model is not downloaded yet.", status.Status);
    }

    [Fact]
    public async Task WithoutTheCudaRuntimeLoadingFailsStartRefusesAndAudioIsIgnored()
    {
        var modelPath = _folder.Combine("ggml-tiny.en-q5_1.bin");
        // A 1 KB file that is not a real model, so the file exists and loading is attempted.
        await File.WriteAllBytesAsync(modelPath, new byte[1024]);
        var texts = new List<TranscriptionTextEventArgs>();
        _provider.InterimTextReceived += (_, args) => texts.Add(args);
        _provider.FinalTextReceived += (_, args) => texts.Add(args);

        await _provider.InitializeAsync(Model, modelPath, new TranscriptionProviderOptions(false, "English", null, null, true, null));
        await _provider.StartAsync();
        // 3200 bytes of 16 kHz, 16-bit mono audio is 100 ms. Pushed after a refused start, it
        // yields no text.
        await _provider.PushAudioAsync(new AudioBufferAvailableEventArgs(new byte[3200], 3200, new AudioFormatInfo(16000, 16, 1)));

        // The load failure is reported first, then StartAsync's refusal; both are errors and the
        // provider stays stopped.
        Assert.StartsWith("Local Whisper failed to load model: NVIDIA CUDA runtime is required", _statuses[0].Status);
        Assert.Equal("Local Whisper cannot start because no realtime model is loaded.", _statuses[1].Status);
        Assert.All(_statuses, status => Assert.True(status.IsError));
        Assert.False(_provider.IsRunning);
        Assert.Empty(texts);
    }
}

public sealed class LocalOnlyTranslationProviderTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly LocalOnlyTranslationProvider _provider = new();
    private readonly List<ProviderStatusChangedEventArgs> _statuses = [];
    /// <summary>
    /// The only translation catalogue entry.
    /// </summary>
    private readonly LocalModelInfo _model = new LocalModelService().GetCatalog(LocalModelKind.Translation)[0];

    public LocalOnlyTranslationProviderTests()
    {
        _provider.StatusChanged += (_, args) => _statuses.Add(args);
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task AMissingModelPathReportsAnError()
    {
        // A folder that does not exist gives one error status.
        await _provider.InitializeAsync(_model, _folder.Combine("missing"));

        Assert.True(Assert.Single(_statuses).IsError);
        Assert.Equal("Local translation requires a local model/runtime selection.", _statuses[0].Status);
    }

    [Fact]
    public async Task AnExistingFolderIsReadyAndTranslateReturnsTheTextUnchanged()
    {
        // An existing folder passes initialisation with a non-error status.
        await _provider.InitializeAsync(_model, _folder.Path);
        var translated = await _provider.TranslateAsync("Good morning", "English", "Spanish");

        Assert.False(_statuses[0].IsError);
        Assert.Equal("Good morning", translated);
        // Translation passes the text through unchanged and a second status says so.
        Assert.Equal("Translation runtime is pending; original caption preserved.", _statuses[1].Status);
    }
}

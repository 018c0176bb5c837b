/*
 * Declares the contracts for audio capture, local model catalogs and downloads, caption text
 * filtering, per-day transcript storage, the live caption session and the caption output window.
 * They share the model types: capture raises AudioBufferAvailableEventArgs, the session service
 * holds CaptionLine values, and storage persists those lines and session snapshots. Every
 * asynchronous member takes an optional cancellation token, except the StopAsync methods.
 */
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Core.Interfaces;

public interface IAudioCaptureService
{
    event EventHandler<AudioBufferAvailableEventArgs>? AudioBufferAvailable;

    event EventHandler<AudioLevelChangedEventArgs>? AudioLevelChanged;

    event EventHandler<ProviderStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Carries no event data, so handlers learn only that the capture device went away.
    /// </summary>
    event EventHandler? DeviceDisconnected;

    bool IsCapturing { get; }

    Task<IReadOnlyList<AudioInputDevice>> GetInputDevicesAsync(CancellationToken cancellationToken = default);

    Task StartAsync(AudioInputDevice device, CancellationToken cancellationToken = default);

    Task StopAsync();
}

public interface ILocalModelService
{
    IReadOnlyList<LocalModelInfo> GetCatalog(LocalModelKind kind);

    Task<IReadOnlyList<LocalModelInfo>> RefreshCatalogAsync(LocalModelKind kind, CancellationToken cancellationToken = default);

    /// <summary>
    /// State is computed from the model together with a root folder, so the same model can differ
    /// between folders.
    /// </summary>
    LocalModelState GetState(LocalModelInfo model, string rootFolder);

    /// <summary>
    /// Progress reporting is optional and returns the resulting state once the download finishes.
    /// </summary>
    Task<LocalModelState> DownloadAsync(
        LocalModelInfo model,
        string rootFolder,
        IProgress<DownloadProgressInfo>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface ITextFilterService
{
    TextFilterResult Apply(string text, AppSettings settings);
}

public interface ITranscriptStorageService
{
    /// <summary>
    /// Both path lookups take a date, so transcripts are arranged by day under the root folder.
    /// </summary>
    string GetDateFolder(string rootFolder, DateTimeOffset date);

    string GetFullTranscriptPath(string rootFolder, DateTimeOffset date);

    Task EnsureDayAsync(string rootFolder, DateTimeOffset date, CancellationToken cancellationToken = default);

    Task<TranscriptSaveResult> AppendFullTranscriptAsync(
        string rootFolder,
        CaptionLine line,
        bool saveFilteredText,
        CancellationToken cancellationToken = default);

    Task<TranscriptSaveResult> SaveSessionAsync(
        string rootFolder,
        SessionTranscript session,
        CancellationToken cancellationToken = default);
}

public interface ICaptionSessionService
{
    event EventHandler<CaptionSessionChangedEventArgs>? SessionChanged;

    DateTimeOffset SessionStartedAt { get; }

    IReadOnlyList<CaptionLine> CurrentSession { get; }

    void AddCaption(CaptionLine line);

    void ReplaceCaption(CaptionLine oldLine, CaptionLine newLine);

    /// <summary>
    /// The returned SessionTranscript is the type SaveSessionAsync accepts.
    /// </summary>
    SessionTranscript Snapshot();

    void ClearSession();
}

public interface IOutputDisplayService
{
    bool IsOutputOpen { get; }

    IReadOnlyList<MonitorInfo> GetMonitors();

    void OpenOutput();

    void SendToMonitor(MonitorInfo monitor);

    void Clear();
}

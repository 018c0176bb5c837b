/*
 * Immutable records for local models, their on-disk state and download progress; state and
 * progress records each carry their model.
 */
namespace EventLiveCaptions.Core.Models;

public sealed record LocalModelInfo(
    string Id,
    string DisplayName,
    LocalModelKind Kind,
    string SourceLanguage,
    string TargetLanguage,
    string SizeDescription,
    string DownloadUri,
    string FileName,
    bool IsRecommended,
    string Notes);

public sealed record LocalModelState(
    LocalModelInfo Model,
    string LocalPath,
    bool IsDownloaded);

/// <summary>
/// TotalBytes is nullable, so progress can be reported without a known total size.
/// </summary>
public sealed record DownloadProgressInfo(
    LocalModelInfo Model,
    long BytesReceived,
    long? TotalBytes,
    double Percent);

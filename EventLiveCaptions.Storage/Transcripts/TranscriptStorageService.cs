/*
 * Writes caption text to plain-text files under a root folder, with one "yyyy.MM.dd - Captions"
 * subfolder per day. Each day has a running full transcript that gets a header once and then one
 * timestamped line per caption. A finished session goes to its own file instead, named after the
 * save time. All file writes go through AppendTextAsync. When appending to the day's transcript
 * fails with an I/O or access error, the line is written to a recovery file in the same folder.
 */
using System.IO;
using System.Text;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Storage.Transcripts;

public sealed class TranscriptStorageService : ITranscriptStorageService
{
    /// <summary>
    /// Passing false means no byte-order mark is written, so the file holds only the appended text.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// The folder name uses the offset's own calendar date, so it has the form "yyyy.MM.dd -
    /// Captions" with no time zone conversion.
    /// </summary>
    public string GetDateFolder(string rootFolder, DateTimeOffset date)
    {
        return Path.Combine(rootFolder, $"{date:yyyy.MM.dd} - Captions");
    }

    public string GetFullTranscriptPath(string rootFolder, DateTimeOffset date)
    {
        return Path.Combine(GetDateFolder(rootFolder, date), $"{date:yyyy.MM.dd} - Full Transcript.txt");
    }

    /// <summary>
    /// The header is written only when the file is missing. CreateNew makes the open throw rather
    /// than truncate a file that already exists.
    /// </summary>
    public async Task EnsureDayAsync(string rootFolder, DateTimeOffset date, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(GetDateFolder(rootFolder, date));
        var path = GetFullTranscriptPath(rootFolder, date);
        if (!File.Exists(path))
        {
            await AppendTextAsync(
                path,
                $"Event Live Captions - Full Transcript{Environment.NewLine}Date: {date:yyyy.MM.dd}{Environment.NewLine}{Environment.NewLine}",
                FileMode.CreateNew,
                cancellationToken);
        }
    }

    /// <summary>
    /// Returns success with the transcript path. If writing fails with an I/O or access error, it
    /// returns failure with the recovery file's path and the error message.
    /// </summary>
    public async Task<TranscriptSaveResult> AppendFullTranscriptAsync(string rootFolder, CaptionLine line, bool saveFilteredText, CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureDayAsync(rootFolder, line.Timestamp, cancellationToken);
            var path = GetFullTranscriptPath(rootFolder, line.Timestamp);
            // saveFilteredText picks DisplayText; otherwise the OriginalText is stored.
            var text = saveFilteredText ? line.DisplayText : line.OriginalText;
            var timestamped = $"[{line.Timestamp:HH:mm:ss}] {text}{Environment.NewLine}";
            await AppendTextAsync(path, timestamped, FileMode.Append, cancellationToken);
            return new TranscriptSaveResult(true, path, "Full transcript updated.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The recovery write runs outside the try, so if it also fails, its exception reaches
            // the caller.
            var recoveryPath = await WriteRecoveryLineAsync(rootFolder, line, saveFilteredText, cancellationToken);
            return new TranscriptSaveResult(false, recoveryPath, "Full transcript unavailable; wrote recovery copy. " + ex.Message);
        }
    }

    public async Task<TranscriptSaveResult> SaveSessionAsync(string rootFolder, SessionTranscript session, CancellationToken cancellationToken = default)
    {
        // An empty session returns before any folder or file is created.
        if (session.IsEmpty)
        {
            return new TranscriptSaveResult(false, null, "Session buffer is empty.");
        }

        try
        {
            await EnsureDayAsync(rootFolder, session.SavedAt, cancellationToken);
            var path = CreateSessionPath(rootFolder, session.SavedAt);
            var builder = new StringBuilder();
            builder.AppendLine("Event Live Captions - Session Transcript");
            builder.AppendLine($"Session started: {session.StartedAt:yyyy.MM.dd HH:mm:ss}");
            builder.AppendLine($"Saved: {session.SavedAt:yyyy.MM.dd HH:mm:ss}");
            builder.AppendLine();
            foreach (var line in session.Lines)
            {
                // Session files always store DisplayText, whatever the filtered-text setting used
                // for the full transcript.
                builder.AppendLine($"[{line.Timestamp:HH:mm:ss}] {line.DisplayText}");
            }

            // CreateNew means a file that appears after the name was chosen causes an IOException,
            // which is reported as failure instead of being overwritten.
            await AppendTextAsync(path, builder.ToString(), FileMode.CreateNew, cancellationToken);
            return new TranscriptSaveResult(true, path, "Session saved.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TranscriptSaveResult(false, null, "Unable to save session transcript. " + ex.Message);
        }
    }

    /// <summary>
    /// Picks the first free name, trying in order: minute precision "yyyy.MM.dd-HH.mm.txt", then
    /// with seconds, then seconds plus a numeric suffix.
    /// </summary>
    private static string CreateSessionPath(string rootFolder, DateTimeOffset savedAt)
    {
        var folder = Path.Combine(rootFolder, $"{savedAt:yyyy.MM.dd} - Captions");
        var basePath = Path.Combine(folder, $"{savedAt:yyyy.MM.dd-HH.mm}.txt");
        if (!File.Exists(basePath))
        {
            return basePath;
        }

        var secondsPath = Path.Combine(folder, $"{savedAt:yyyy.MM.dd-HH.mm.ss}.txt");
        if (!File.Exists(secondsPath))
        {
            return secondsPath;
        }

        // Suffixes run from 2 to 99. For example, if the minute and seconds names both exist and
        // "-2" is free, the name ends "-2.txt".
        for (var i = 2; i < 100; i++)
        {
            var candidate = Path.Combine(folder, $"{savedAt:yyyy.MM.dd-HH.mm.ss}-{i}.txt");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // When all 98 numbered names are taken, a GUID in N format (32 hex digits, no hyphens)
        // makes the name unique.
        return Path.Combine(folder, $"{savedAt:yyyy.MM.dd-HH.mm.ss}-{Guid.NewGuid():N}.txt");
    }

    /// <summary>
    /// Creates any missing parent folder before opening. FileShare.Read lets other processes read
    /// the file while it is being written.
    /// </summary>
    private static async Task AppendTextAsync(string path, string text, FileMode mode, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = new FileStream(path, mode, FileAccess.Write, FileShare.Read);
        if (mode == FileMode.Append)
        {
            stream.Seek(0, SeekOrigin.End);
        }

        await using var writer = new StreamWriter(stream, Utf8NoBom);
        await writer.WriteAsync(text.AsMemory(), cancellationToken);
    }

    /// <summary>
    /// Mirrors the transcript line format, but appends to a separate "Full Transcript Recovery.txt"
    /// without writing a header.
    /// </summary>
    private static async Task<string> WriteRecoveryLineAsync(string rootFolder, CaptionLine line, bool saveFilteredText, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(rootFolder, $"{line.Timestamp:yyyy.MM.dd} - Captions");
        Directory.CreateDirectory(folder);
        var recoveryPath = Path.Combine(folder, $"{line.Timestamp:yyyy.MM.dd} - Full Transcript Recovery.txt");
        var text = saveFilteredText ? line.DisplayText : line.OriginalText;
        var timestamped = $"[{line.Timestamp:HH:mm:ss}] {text}{Environment.NewLine}";
        await AppendTextAsync(recoveryPath, timestamped, FileMode.Append, cancellationToken);
        return recoveryPath;
    }
}

/*
 * Keeps an in-memory catalog of local models, made of Whisper ggml speech-to-text files plus one
 * translation placeholder, and downloads catalog entries into a folder tree under a
 * caller-supplied root. The catalog starts as a hard-coded fallback list. RefreshCatalogAsync can
 * replace its speech entries with the files found in the Hugging Face repository listing. Both
 * lists are built through CreateSpeechModel and sorted by GetModelSortRank, so ids, display names
 * and order match whichever source was used. GetState and DownloadAsync share GetModelPath, so a
 * finished download is what GetState later reports as present.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using EventLiveCaptions.Core.Interfaces;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.Transcription.Providers;

public sealed class LocalModelService : ILocalModelService
{
    private const string WhisperCppRepository = "https://huggingface.co/ggerganov/whisper.cpp";
    /// <summary>
    /// The listing is non-recursive, so only files at the top level of the repository's main branch
    /// are returned.
    /// </summary>
    private const string WhisperCppTreeApi = "https://huggingface.co/api/models/ggerganov/whisper.cpp/tree/main?recursive=false";
    /// <summary>
    /// A single static client is shared by the catalog refresh and by every download, across all
    /// instances.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Replaced as a whole array rather than edited in place, so lists already returned by
    /// GetCatalog keep their contents after a refresh.
    /// </summary>
    private IReadOnlyList<LocalModelInfo> _catalog = CreateFallbackCatalog();

    public IReadOnlyList<LocalModelInfo> GetCatalog(LocalModelKind kind)
    {
        // Returns a new array filtered by kind; an unknown kind yields an empty array.
        return _catalog.Where(model => model.Kind == kind).ToArray();
    }

    public async Task<IReadOnlyList<LocalModelInfo>> RefreshCatalogAsync(LocalModelKind kind, CancellationToken cancellationToken = default)
    {
        // Only speech models have a remote listing; other kinds are answered from the current
        // catalog without a network call.
        if (kind != LocalModelKind.SpeechToText)
        {
            return GetCatalog(kind);
        }

        try
        {
            var files = await HttpClient.GetFromJsonAsync<List<HuggingFaceTreeItem>>(WhisperCppTreeApi, cancellationToken);
            // Keeps top-level entries of type "file" named ggml-*.bin, ordered by family and
            // variant rank and then by name; for example "ggml-base.en-q5_1.bin" ranks 10 and
            // sorts ahead of "ggml-base.bin" at 15.
            var speechModels = files?
                .Where(file => string.Equals(file.Type, "file", StringComparison.OrdinalIgnoreCase))
                .Where(file => file.Path.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase))
                .Where(file => file.Path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => GetModelSortRank(file.Path))
                .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .Select(file => CreateSpeechModel(file.Path, file.Size))
                .ToArray();

            // A null or empty listing leaves the catalog unchanged, so a previously refreshed list
            // survives.
            if (speechModels is { Length: > 0 })
            {
                // Carries the existing translation entries over, because the listing only
                // describes speech models.
                var translationModels = _catalog.Where(model => model.Kind == LocalModelKind.Translation);
                _catalog = speechModels.Concat(translationModels).ToArray();
            }
        }
        catch
        {
            // The catch has no filter, so a network error, a JSON error or a cancellation all
            // reset the catalog to the fallback list instead of propagating.
            _catalog = CreateFallbackCatalog();
        }

        return GetCatalog(kind);
    }

    public LocalModelState GetState(LocalModelInfo model, string rootFolder)
    {
        var path = GetModelPath(model, rootFolder);
        // Also checks for a directory, so a model stored as a folder, like the translation
        // placeholder's path, counts as present.
        return new LocalModelState(model, path, File.Exists(path) || Directory.Exists(path));
    }

    public async Task<LocalModelState> DownloadAsync(LocalModelInfo model, string rootFolder, IProgress<DownloadProgressInfo>? progress = null, CancellationToken cancellationToken = default)
    {
        // The fallback translation entry has an empty download URI, so downloading it always ends
        // here.
        if (string.IsNullOrWhiteSpace(model.DownloadUri))
        {
            throw new InvalidOperationException("This local model does not have a downloadable package configured yet.");
        }

        EnsureModelFolders(rootFolder);
        var destinationPath = GetModelPath(model, rootFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        // Existence of the final file alone counts as installed; its size and contents are not
        // checked.
        if (File.Exists(destinationPath))
        {
            return new LocalModelState(model, destinationPath, true);
        }

        // Bytes go to a sibling ".download" file and reach the final path only after the stream
        // ends, so an interrupted download never looks installed; FileMode.Create truncates any
        // leftover temp file on the next attempt.
        var tempPath = destinationPath + ".download";
        // ResponseHeadersRead lets the body be read as a stream, so large models are not buffered
        // in memory.
        using var response = await HttpClient.GetAsync(model.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Null when the server sends no Content-Length; progress then reports a percent of 0.
        var totalBytes = response.Content.Headers.ContentLength;
        await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destinationStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[128 * 1024];
        long bytesReceived = 0;
        while (true)
        {
            var read = await sourceStream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await destinationStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            bytesReceived += read;

            // Example: 64 MiB received of a 128 MiB body gives 50.0; a missing or zero length
            // gives 0 rather than dividing by zero.
            var percent = totalBytes is > 0 ? bytesReceived * 100.0 / totalBytes.Value : 0;
            progress?.Report(new DownloadProgressInfo(model, bytesReceived, totalBytes, percent));
        }

        // The stream was opened with FileShare.None and is otherwise disposed only when the method
        // returns, so it must be closed before the move.
        destinationStream.Close();
        File.Move(tempPath, destinationPath, overwrite: true);
        return new LocalModelState(model, destinationPath, true);
    }

    private static IReadOnlyList<LocalModelInfo> CreateFallbackCatalog()
    {
        // Used when no listing has been fetched or a refresh failed; sizes are passed as null, so
        // each label uses EstimateSize.
        var speechModels = new[]
        {
            "ggml-tiny-q5_1.bin",
            "ggml-tiny-q8_0.bin",
            "ggml-tiny.bin",
            "ggml-tiny.en-q5_1.bin",
            "ggml-tiny.en-q8_0.bin",
            "ggml-tiny.en.bin",
            "ggml-base-q5_1.bin",
            "ggml-base-q8_0.bin",
            "ggml-base.bin",
            "ggml-base.en-q5_1.bin",
            "ggml-base.en-q8_0.bin",
            "ggml-base.en.bin",
            "ggml-small-q5_1.bin",
            "ggml-small-q8_0.bin",
            "ggml-small.bin",
            "ggml-small.en-q5_1.bin",
            "ggml-small.en-q8_0.bin",
            "ggml-small.en.bin",
            "ggml-medium-q5_0.bin",
            "ggml-medium-q8_0.bin",
            "ggml-medium.bin",
            "ggml-medium.en-q5_0.bin",
            "ggml-medium.en-q8_0.bin",
            "ggml-medium.en.bin",
            "ggml-large-v1.bin",
            "ggml-large-v2-q5_0.bin",
            "ggml-large-v2-q8_0.bin",
            "ggml-large-v2.bin",
            "ggml-large-v3-q5_0.bin",
            "ggml-large-v3.bin",
            "ggml-large-v3-turbo-q5_0.bin",
            "ggml-large-v3-turbo-q8_0.bin",
            "ggml-large-v3-turbo.bin"
        }
        .OrderBy(GetModelSortRank)
        .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
        .Select(file => CreateSpeechModel(file, null))
        .ToArray();

        // Placeholder entry with no download URI and a folder-style file name; its boolean is the
        // same argument that CreateSpeechModel sets only for large-v3-turbo-q8_0.
        var translationModels = new[]
        {
            new LocalModelInfo(
                "local-translation-pending",
                "Local translation runtime - model folder required",
                LocalModelKind.Translation,
                "Auto",
                "Auto",
                "Varies",
                string.Empty,
                "translation-model-folder",
                true,
                "Translation is local-only. Runtime wiring is intentionally pending until the exact local engine is selected.")
        };

        return speechModels.Concat(translationModels).ToArray();
    }

    private static LocalModelInfo CreateSpeechModel(string fileName, long? byteSize)
    {
        // Example: "ggml-small.en-q8_0.bin" becomes "small.en-q8_0", giving id
        // "whisper-ggml-small.en-q8_0", language English and display name "Whisper small English
        // q8_0".
        var modelName = fileName.Replace("ggml-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(".bin", string.Empty, StringComparison.OrdinalIgnoreCase);
        var language = modelName.Contains(".en", StringComparison.OrdinalIgnoreCase) ? "English" : "Auto";
        var displayName = "Whisper " + ToDisplayName(modelName);
        // Listing byte counts are formatted exactly; without them the size is a fixed estimate
        // keyed by the name.
        var size = byteSize is null ? EstimateSize(modelName) : FormatBytes(byteSize.Value);
        var notes = GetNotes(modelName);

        return new LocalModelInfo(
            "whisper-ggml-" + modelName,
            $"{displayName} - {size}",
            LocalModelKind.SpeechToText,
            language,
            null,
            size,
            $"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{fileName}",
            fileName,
            string.Equals(modelName, "large-v3-turbo-q8_0", StringComparison.OrdinalIgnoreCase),
            notes);
    }

    /// <summary>
    /// Rank is the family base plus a variant offset from 0 to 5. Families are 10 apart, so they
    /// never interleave. Within a family, English q5 comes first, then q5, English q8, q8, English
    /// full precision and full precision. Example: "ggml-large-v3-turbo-q8_0.bin" gives 40+3=43 and
    /// "ggml-large-v3.bin" gives 50+5=55.
    /// </summary>
    private static int GetModelSortRank(string fileName)
    {
        var modelName = fileName.Replace("ggml-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(".bin", string.Empty, StringComparison.OrdinalIgnoreCase);
        var size = modelName switch
        {
            _ when modelName.StartsWith("tiny", StringComparison.OrdinalIgnoreCase) => 0,
            _ when modelName.StartsWith("base", StringComparison.OrdinalIgnoreCase) => 10,
            _ when modelName.StartsWith("small", StringComparison.OrdinalIgnoreCase) => 20,
            _ when modelName.StartsWith("medium", StringComparison.OrdinalIgnoreCase) => 30,
            _ when modelName.StartsWith("large-v3-turbo", StringComparison.OrdinalIgnoreCase) => 40,
            _ when modelName.StartsWith("large-v3", StringComparison.OrdinalIgnoreCase) => 50,
            _ when modelName.StartsWith("large-v2", StringComparison.OrdinalIgnoreCase) => 60,
            _ when modelName.StartsWith("large-v1", StringComparison.OrdinalIgnoreCase) => 70,
            _ => 100
        };

        var quality = modelName switch
        {
            _ when modelName.Contains(".en", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => 0,
            _ when modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => 1,
            _ when modelName.Contains(".en", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => 2,
            _ when modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => 3,
            _ when modelName.Contains(".en", StringComparison.OrdinalIgnoreCase) => 4,
            _ => 5
        };

        return size + quality;
    }

    /// <summary>
    /// ".en" is replaced first, so "tiny.en-q5_1" becomes "tiny English q5_1"; the last step turns
    /// any remaining dashes into spaces, e.g. "large-v3-turbo" becomes "large v3 turbo".
    /// </summary>
    private static string ToDisplayName(string modelName)
    {
        return modelName
            .Replace(".en", " English", StringComparison.OrdinalIgnoreCase)
            .Replace("-q5_0", " q5_0", StringComparison.OrdinalIgnoreCase)
            .Replace("-q5_1", " q5_1", StringComparison.OrdinalIgnoreCase)
            .Replace("-q8_0", " q8_0", StringComparison.OrdinalIgnoreCase)
            .Replace("-", " ");
    }

    /// <summary>
    /// Any name not matched by a prefix, including large-v1, v2 and v3 without turbo, gets the
    /// final note.
    /// </summary>
    private static string GetNotes(string modelName)
    {
        if (modelName.StartsWith("tiny", StringComparison.OrdinalIgnoreCase))
        {
            return "Lowest latency. Best for live events where speed matters most.";
        }

        if (modelName.StartsWith("base", StringComparison.OrdinalIgnoreCase))
        {
            return "Low latency with better accuracy than Tiny.";
        }

        if (modelName.StartsWith("small", StringComparison.OrdinalIgnoreCase))
        {
            return "Better accuracy, still practical on stronger laptops.";
        }

        if (modelName.StartsWith("medium", StringComparison.OrdinalIgnoreCase))
        {
            return "Higher accuracy with noticeable CPU and latency cost.";
        }

        if (modelName.StartsWith("large-v3-turbo", StringComparison.OrdinalIgnoreCase))
        {
            return "Recommended for high-end RTX show rigs: big-model accuracy with turbo latency.";
        }

        return "Highest accuracy family; best for live captions on strong dedicated GPUs.";
    }

    /// <summary>
    /// Arms are tested in order with Contains, so quantized checks precede the plain family and
    /// turbo precedes the generic "large"; "q5" matches both q5_0 and q5_1.
    /// </summary>
    private static string EstimateSize(string modelName)
    {
        return modelName switch
        {
            _ when modelName.Contains("tiny", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~31 MiB",
            _ when modelName.Contains("tiny", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~42 MiB",
            _ when modelName.Contains("tiny", StringComparison.OrdinalIgnoreCase) => "~75 MiB",
            _ when modelName.Contains("base", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~57 MiB",
            _ when modelName.Contains("base", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~78 MiB",
            _ when modelName.Contains("base", StringComparison.OrdinalIgnoreCase) => "~142 MiB",
            _ when modelName.Contains("small", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~181 MiB",
            _ when modelName.Contains("small", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~252 MiB",
            _ when modelName.Contains("small", StringComparison.OrdinalIgnoreCase) => "~466 MiB",
            _ when modelName.Contains("medium", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~514 MiB",
            _ when modelName.Contains("medium", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~785 MiB",
            _ when modelName.Contains("medium", StringComparison.OrdinalIgnoreCase) => "~1.5 GiB",
            _ when modelName.Contains("large-v3-turbo", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~547 MiB",
            _ when modelName.Contains("large-v3-turbo", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~834 MiB",
            _ when modelName.Contains("large-v3-turbo", StringComparison.OrdinalIgnoreCase) => "~1.5 GiB",
            _ when modelName.Contains("large", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q5", StringComparison.OrdinalIgnoreCase) => "~1.1 GiB",
            _ when modelName.Contains("large", StringComparison.OrdinalIgnoreCase) && modelName.Contains("q8", StringComparison.OrdinalIgnoreCase) => "~1.5 GiB",
            _ when modelName.Contains("large", StringComparison.OrdinalIgnoreCase) => "~2.9 GiB",
            _ => "Unknown size"
        };
    }

    /// <summary>
    /// Sizes of at least one GiB get one decimal and smaller ones whole MiB, in the current
    /// culture's number format; example 1,610,612,736 bytes gives "1.5 GiB" and 60,000,000 bytes
    /// gives "57 MiB".
    /// </summary>
    private static string FormatBytes(long byteSize)
    {
        const double GiB = 1024 * 1024 * 1024;
        const double MiB = 1024 * 1024;
        return byteSize >= GiB
            ? $"{byteSize / GiB:0.0} GiB"
            : $"{byteSize / MiB:0} MiB";
    }

    /// <summary>
    /// Creates both kind folders on every download, whatever the model's kind.
    /// </summary>
    private static void EnsureModelFolders(string rootFolder)
    {
        Directory.CreateDirectory(rootFolder);
        Directory.CreateDirectory(Path.Combine(rootFolder, "SpeechToText"));
        Directory.CreateDirectory(Path.Combine(rootFolder, "Translation"));
    }

    /// <summary>
    /// Layout is root/kind/id/file, e.g. root/SpeechToText/whisper-ggml-base/ggml-base.bin; every
    /// non-speech kind maps to the Translation folder.
    /// </summary>
    private static string GetModelPath(LocalModelInfo model, string rootFolder)
    {
        var kindFolder = model.Kind == LocalModelKind.SpeechToText ? "SpeechToText" : "Translation";
        return Path.Combine(rootFolder, kindFolder, model.Id, model.FileName);
    }

    /// <summary>
    /// Shape of one entry in the tree listing JSON. Type separates files from directories, and a
    /// missing size stays null so the size label falls back to the estimate.
    /// </summary>
    private sealed class HuggingFaceTreeItem
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("path")]
        public string Path { get; set; } = string.Empty;

        [JsonPropertyName("size")]
        public long? Size { get; set; }
    }
}

using System.IO;
using EventLiveCaptions.Transcription.Providers;

namespace EventLiveCaptions.App.Services;

public sealed record CudaRuntimeStatus(
    bool IsInstalled,
    string RuntimeFolder,
    IReadOnlyList<string> MissingFiles);

/// <summary>
/// The CUDA runtime pack installs into runtimes/cuda/win-x64 under the app folder, one of the
/// places Local Whisper looks for its native files.
/// </summary>
public static class GpuRuntimeBootstrap
{
    public static string DefaultRuntimeFolder { get; } = Path.Combine(AppContext.BaseDirectory, "runtimes", "cuda", "win-x64");

    public static CudaRuntimeStatus GetCudaRuntimeStatus(string? runtimeFolder = null)
    {
        var folder = runtimeFolder ?? DefaultRuntimeFolder;
        var missing = LocalWhisperTranscriptionProvider.RequiredCudaNativeFiles
            .Where(file => !File.Exists(Path.Combine(folder, file)))
            .ToArray();
        return new CudaRuntimeStatus(missing.Length == 0, folder, missing);
    }
}

/*
 * Downloads the CUDA runtime pack named by a JSON manifest, checks its SHA-256 and unpacks it into
 * the runtime folder. InstallAsync fetches the manifest. DownloadAsync then streams the zip to a
 * temporary file, hashing it and reporting progress as it goes. The zip is extracted only when the
 * computed hash equals the manifest's.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using EventLiveCaptions.Core.Models;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// TotalBytes is null when the server sends no length; Percent then stays 0.
/// </summary>
public sealed record CudaRuntimeDownloadProgress(
    long BytesReceived,
    long? TotalBytes,
    double Percent);

/// <summary>
/// The manifest names the pack (a zip, relative to the manifest or absolute) and its SHA-256.
/// </summary>
public sealed record CudaRuntimeManifest(
    string PackageUrl,
    string Sha256);

public sealed class CudaRuntimeDownloadService
{
    /// <summary>
    /// One shared client serves both the manifest and the pack requests.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private readonly string _runtimeFolder;

    public CudaRuntimeDownloadService(string? runtimeFolder = null)
    {
        // Defaults to the folder that GpuRuntimeBootstrap checks for the native files.
        _runtimeFolder = runtimeFolder ?? GpuRuntimeBootstrap.DefaultRuntimeFolder;
    }

    public async Task InstallAsync(string? manifestUrl, IProgress<CudaRuntimeDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // A blank URL falls back to the default manifest, while a malformed one throws from the
        // Uri constructor.
        var manifestUri = new Uri(string.IsNullOrWhiteSpace(manifestUrl) ? AppSettings.DefaultCudaRuntimeManifestUrl : manifestUrl.Trim());
        var manifest = await HttpClient.GetFromJsonAsync<CudaRuntimeManifest>(manifestUri, cancellationToken);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.PackageUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new InvalidOperationException("CUDA runtime manifest does not name a package and its SHA-256.");
        }

        // The pack is downloaded beside the runtime folder and only unpacked once its hash
        // matches, so a broken or altered download installs nothing.
        Directory.CreateDirectory(_runtimeFolder);
        // For example, for a runtime folder ending in runtimes\cuda\win-x64, the pack is written
        // to runtimes\cuda\cuda-runtime.zip.download.
        var packagePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_runtimeFolder))!, "cuda-runtime.zip.download");
        try
        {
            // A relative PackageUrl resolves against the manifest's URI, and an absolute one is
            // used as it is.
            var actualHash = await DownloadAsync(new Uri(manifestUri, manifest.PackageUrl), packagePath, progress, cancellationToken);
            // The computed hash is upper-case hex, so the comparison ignores case.
            if (!string.Equals(actualHash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("CUDA runtime pack failed its SHA-256 check; nothing was installed.");
            }

            // Files already in the runtime folder are replaced.
            ZipFile.ExtractToDirectory(packagePath, _runtimeFolder, overwriteFiles: true);
        }
        finally
        {
            // Runs on success, hash mismatch, failure or cancellation alike, so the temporary zip
            // is removed in every case.
            File.Delete(packagePath);
        }
    }

    private static async Task<string> DownloadAsync(Uri packageUri, string packagePath, IProgress<CudaRuntimeDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Completing on headers lets the body stream to disk in chunks instead of loading whole
        // into memory.
        using var response = await HttpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var destination = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[128 * 1024];
        long bytesReceived = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            hash.AppendData(buffer, 0, read);
            bytesReceived += read;
            // E.g. 64 MiB received of 256 MiB gives 25; with no length, or a length of zero, it
            // stays 0.
            var percent = totalBytes is > 0 ? bytesReceived * 100.0 / totalBytes.Value : 0;
            progress?.Report(new CudaRuntimeDownloadProgress(bytesReceived, totalBytes, percent));
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}

/*
 * Exercises the licence client, the CUDA runtime download service and machine id lookup against
 * VendorServerStub, which serves a temporary folder on loopback. The licence tests check that a
 * refusal arrives as response fields, and that a port with nothing listening throws. The CUDA
 * tests zip the required native files, publish a manifest with the pack's hash, and check both a
 * full install and a refused install.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using EventLiveCaptions.App.Services;
using EventLiveCaptions.Stubs;
using EventLiveCaptions.Transcription.Providers;

namespace EventLiveCaptions.Tests;

public sealed class LicenseClientTests
{
    /// <summary>
    /// Shared by both tests: a key in the ELC-XXXX format and this machine's real id.
    /// </summary>
    private static readonly LicenseActivationRequest Request = new("ELC-AAAA-BBBB-CCCC-DDDD", MachineIdService.GetMachineId(), "test-machine", "1.0.0");
    private readonly LicenseClient _client = new();

    [Fact]
    public async Task TheStandInRefusesActivationAndValidationWithItsReason()
    {
        using var folder = new TestFolder();
        using var stub = new VendorServerStub(folder.Path);

        // Activation uses a base URL with a trailing slash and validation one without, so both URL
        // forms are covered by the same assertions.
        var activation = await _client.ActivateAsync(stub.BaseUrl + "/", Request);
        var validation = await _client.ValidateAsync(stub.BaseUrl, Request);

        // `!` only silences the nullable return type. A null response would fail at the first
        // Assert.
        foreach (var response in new[] { activation!, validation! })
        {
            Assert.False(response.Valid);
            Assert.Equal("refused", response.Status);
            Assert.Equal("This licence server stand-in refuses every licence.", response.Message);
        }
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerMakesTheCallThrow()
    {
        // Nothing listens on this port, so the connection is refused and the client surfaces
        // HttpRequestException.
        var port = TestPorts.FreeTcpPort();

        await Assert.ThrowsAsync<HttpRequestException>(() => _client.ValidateAsync($"http://127.0.0.1:{port}", Request));
    }
}

public sealed class CudaRuntimeDownloadServiceTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly string _served;
    private readonly string _runtimeFolder;
    private readonly VendorServerStub _stub;

    public CudaRuntimeDownloadServiceTests()
    {
        _served = Directory.CreateDirectory(_folder.Combine("served")).FullName;
        _runtimeFolder = _folder.Combine("app", "runtimes", "cuda", "win-x64");
        _stub = new VendorServerStub(_served);
        // The `using` closes the zip at the end of the constructor, before any test hashes or
        // downloads it.
        using var pack = ZipFile.Open(Path.Combine(_served, "cuda-pack.zip"), ZipArchiveMode.Create);
        foreach (var file in LocalWhisperTranscriptionProvider.RequiredCudaNativeFiles)
        {
            using var writer = new StreamWriter(pack.CreateEntry(file).Open());
            writer.Write("native " + file);
        }
    }

    public void Dispose()
    {
        _stub.Dispose();
        _folder.Dispose();
    }

    private async Task<string> WriteManifestAsync(string sha256)
    {
        // `$$` makes `{{...}}` the interpolation, so the single braces stay literal JSON.
        await File.WriteAllTextAsync(Path.Combine(_served, "runtime-manifest.json"), $$"""{"packageUrl":"cuda-pack.zip","sha256":"{{sha256}}"}""");
        return _stub.BaseUrl + "/runtime-manifest.json";
    }

    [Fact]
    public async Task InstallUnpacksThePackAndReportsProgress()
    {
        var packBytes = await File.ReadAllBytesAsync(Path.Combine(_served, "cuda-pack.zip"));
        // The hash is the actual pack's lowercase hex SHA-256, so the install should accept it.
        var manifestUrl = await WriteManifestAsync(Convert.ToHexString(SHA256.HashData(packBytes)).ToLowerInvariant());
        var progress = new ListProgress<CudaRuntimeDownloadProgress>();
        Assert.False(GpuRuntimeBootstrap.GetCudaRuntimeStatus(_runtimeFolder).IsInstalled);

        await new CudaRuntimeDownloadService(_runtimeFolder).InstallAsync(manifestUrl, progress);

        var status = GpuRuntimeBootstrap.GetCudaRuntimeStatus(_runtimeFolder);
        Assert.True(status.IsInstalled);
        Assert.Empty(status.MissingFiles);
        Assert.Equal("native cudart64_13.dll", await File.ReadAllTextAsync(Path.Combine(_runtimeFolder, "cudart64_13.dll")));
        Assert.Equal(packBytes.Length, progress.Reports[^1].BytesReceived);
        Assert.Equal(100, progress.Reports[^1].Percent);
        // Only win-x64 exists under cuda, so the install leaves no other files or folders beside
        // it.
        Assert.Equal(["win-x64"], Directory.GetFileSystemEntries(_folder.Combine("app", "runtimes", "cuda")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task APackWhoseHashDiffersIsRefusedAndInstallsNothing()
    {
        // Any 64-character hex string that differs from the pack's hash exercises refusal.
        var manifestUrl = await WriteManifestAsync(new string('0', 64));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new CudaRuntimeDownloadService(_runtimeFolder).InstallAsync(manifestUrl));

        Assert.Contains("SHA-256", error.Message);
        // GetFileSystemEntries throws if the folder is absent, so this also requires the folder to
        // exist and be empty.
        Assert.Empty(Directory.GetFileSystemEntries(_runtimeFolder));
        Assert.Equal(8, GpuRuntimeBootstrap.GetCudaRuntimeStatus(_runtimeFolder).MissingFiles.Count);
    }
}

public sealed class MachineIdServiceTests
{
    [Fact]
    public void TheSameNonBlankIdComesBackOnEveryCall()
    {
        var id = MachineIdService.GetMachineId();

        Assert.False(string.IsNullOrWhiteSpace(id));
        // A second call must return the same id, which licence binding relies on.
        Assert.Equal(id, MachineIdService.GetMachineId());
    }
}

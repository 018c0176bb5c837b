using Microsoft.Win32;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Summary names the display adapters found, for the operator and the CUDA runtime prompt.
/// </summary>
public sealed record GraphicsHardwareInfo(
    bool HasNvidiaGpu,
    string Summary)
{
    /// <summary>
    /// The display adapter device class; each numbered subkey is one adapter with its DriverDesc.
    /// </summary>
    private const string DisplayAdapterClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static GraphicsHardwareInfo Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new GraphicsHardwareInfo(false, "No display adapters can be read on this system.");
        }

        var adapters = new List<string>();
        try
        {
            using var classKey = Registry.LocalMachine.OpenSubKey(DisplayAdapterClassKey);
            foreach (var name in classKey?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using var adapterKey = classKey!.OpenSubKey(name);
                    if (adapterKey?.GetValue("DriverDesc") is string description && !string.IsNullOrWhiteSpace(description))
                    {
                        adapters.Add(description.Trim());
                    }
                }
                catch (Exception)
                {
                    // Some subkeys, such as Properties, are not readable; they hold no adapter.
                }
            }
        }
        catch (Exception)
        {
        }

        var names = adapters.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var hasNvidiaGpu = names.Any(name => name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
        var summary = names.Length == 0
            ? "No display adapters found."
            : "Display adapters: " + string.Join(", ", names) + (hasNvidiaGpu ? ". NVIDIA GPU detected." : ". No NVIDIA GPU detected.");
        return new GraphicsHardwareInfo(hasNvidiaGpu, summary);
    }
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Licences are bound to this id, so it must stay the same for the machine across runs; the raw
/// source is hashed so the OS identifier itself is never sent.
/// </summary>
public static class MachineIdService
{
    public static string GetMachineId()
    {
        var source = ReadWindowsMachineGuid() ?? ReadLinuxMachineId() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("ELC-MACHINE:" + source.Trim()));
        return Convert.ToHexString(hash, 0, 16);
    }

    private static string? ReadWindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadLinuxMachineId()
    {
        try
        {
            var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

using System.IO;
using EventLiveCaptions.Storage.Settings;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Appends timestamped lines to app.log beside the settings file. Logging must never take the app
/// down, so every failure here is swallowed.
/// </summary>
public static class AppLog
{
    private static readonly object SyncRoot = new();

    private static readonly string LogPath = Path.Combine(
        Path.GetDirectoryName(JsonSettingsService.GetDefaultSettingsPath())!,
        "app.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(Exception exception, string message) => Write("ERROR", message + Environment.NewLine + exception);

    private static void Write(string level, string message)
    {
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}

using Microsoft.Win32;

namespace EventLiveCaptions.App.Services;

/// <summary>
/// Lets a double-clicked .elcsettings or .elcbranding file open this app, which applies it at
/// start. Written under the current user's classes, so no elevation is needed.
/// </summary>
public static class FileAssociationService
{
    public static void RegisterCurrentUserAssociations()
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(Environment.ProcessPath))
        {
            return;
        }

        try
        {
            var command = $"\"{Environment.ProcessPath}\" \"%1\"";
            foreach (var (extension, description) in new[] { (".elcsettings", "ELC Settings"), (".elcbranding", "ELC Branding") })
            {
                var progId = "EventLiveCaptions" + extension;
                using (var extensionKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension))
                {
                    extensionKey.SetValue(string.Empty, progId);
                }

                using var progIdKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId);
                progIdKey.SetValue(string.Empty, description);
                using var commandKey = progIdKey.CreateSubKey(@"shell\open\command");
                commandKey.SetValue(string.Empty, command);
            }
        }
        catch (Exception)
        {
            // Associations are a convenience; a locked-down registry must not stop the app.
        }
    }
}

/*
 * Holds the app name, subtitle, logo path, theme mode and colour palette used for branding, each
 * with a built-in default. Colours are "#RRGGBB" hex strings and LogoPath is a relative path. No
 * value is validated here, so any string is accepted.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class BrandingSettings
{
    public string AppName { get; set; } = "ELC";
    public string Subtitle { get; set; } = "Event Live Captions";
    public string LogoPath { get; set; } = "Assets/ELCLogo.png";
    public string ThemeMode { get; set; } = "Dark";

    public string BackgroundColor { get; set; } = "#14191B";
    public string HeaderColor { get; set; } = "#1C2326";
    public string PanelColor { get; set; } = "#20282B";
    public string PanelAltColor { get; set; } = "#293644";
    public string TextColor { get; set; } = "#FFFFFF";
    public string MutedTextColor { get; set; } = "#F5F5F5";
    public string AccentColor { get; set; } = "#C9A961";
    public string SecondaryAccentColor { get; set; } = "#D4B670";
}

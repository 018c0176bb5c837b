/*
 * Groups the caption output's layout, color, test-text and QR panel options into one mutable
 * object whose property initializers give a new instance a full default layout.
 */
namespace EventLiveCaptions.Core.Models;

public sealed class CaptionLayoutSettings
{
    public bool ShowTestLiveText { get; set; }
    public bool ShowTestHistoryText { get; set; }
    public bool QrPanelEnabled { get; set; }
    /// <summary>
    /// This has no initializer, so it starts at the enum's default value, unlike most options here.
    /// </summary>
    public CaptionDisplayMode DisplayMode { get; set; }
    public double FontSize { get; set; } = 54;
    /// <summary>
    /// No setter here clamps or checks values, so percentages, counts and option strings accept
    /// anything assigned.
    /// </summary>
    public double BoxWidthPercent { get; set; } = 90;
    public double BoxHeightPercent { get; set; } = 34;
    public string Alignment { get; set; } = "Center";
    public int VisibleLineCount { get; set; } = 3;
    public string OutputLayout { get; set; } = "Live lower third + history";
    public int HistoryLineCount { get; set; } = 2;
    public double HistoryFontSize { get; set; } = 32;
    public double LivePanelPercent { get; set; } = 32;
    /// <summary>
    /// Of the four boolean options, only this one defaults to true.
    /// </summary>
    public bool ShowLiveCaptions { get; set; } = true;
    public string HistoryFlowMode { get; set; } = "Newest at bottom";
    public string OutputBackgroundColor { get; set; } = "#14191B";
    public string LiveTextColor { get; set; } = "#FFFFFF";
    public string HistoryTextColor { get; set; } = "#F5F5F5";
    public string DividerColor { get; set; } = "#C9A961";
    public string StreamTextColor { get; set; } = "#D4B670";
    public string LiveBackgroundColor { get; set; } = "#CC14191B";
    public string HistoryBackgroundColor { get; set; } = "#6620282B";
    public string TestLiveText { get; set; } = "Test live caption lower third";
    /// <summary>
    /// The embedded newline makes the default test history text two lines.
    /// </summary>
    public string TestHistoryText { get; set; } = "Welcome to Event Live Captions.\nPrevious caption line";
    public string QrPanelSide { get; set; } = "Right";
    public double QrPanelWidthPercent { get; set; } = 18;
    /// <summary>
    /// The QR image path and link both start empty, with no check on their content.
    /// </summary>
    public string QrCodeImagePath { get; set; } = string.Empty;
    public string QrCodeLink { get; set; } = string.Empty;
    public string QrInstructions { get; set; } = "Scan for live captions";
    public double QrContentVerticalPercent { get; set; } = 50;
}

namespace EventLiveCaptions.Core.Models;

/// <summary>
/// Position and size are the screen's bounds in pixels, so the output window can cover it.
/// </summary>
public sealed record MonitorInfo(
    string Id,
    string Name,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary);

namespace ScreenLock.Models;

/// <summary>
/// One monitor's device name and bounds, in pixels.
/// </summary>
public record MonitorInfo(string DeviceName, int X, int Y, int Width, int Height, bool IsPrimary);

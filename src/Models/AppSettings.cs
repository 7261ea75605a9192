namespace ScreenLock.Models;

/// <summary>
/// Everything the app keeps between runs, saved as JSON by SettingsService. The defaults are
/// those of a fresh install.
/// </summary>
public class AppSettings
{
    // Both stay null until a PIN is set; LockController refuses to lock without them.
    public string? PinHash { get; set; }
    public string? PinSalt { get; set; }
    public string MessageText { get; set; } = "This computer is locked.";
    public string? LockImagePath { get; set; }
    public bool LockAllScreens { get; set; } = true;
    public string Hotkey { get; set; } = "Ctrl+Alt+L";
    public bool StartWithWindows { get; set; }
    // Letters typed with Shift on the lock screen; empty turns master unlock off.
    public string MasterCode { get; set; } = "";
    public OscSettings Osc { get; set; } = new();
}

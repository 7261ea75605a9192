using Microsoft.Win32;

namespace ScreenLock.Services;

/// <summary>
/// Starts the app at sign-in through the current user's Run key.
/// </summary>
public static class StartupRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScreenLock";

    public static void Apply(bool enabled, string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (!enabled)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        else if (exePath.Length > 0)
            key.SetValue(ValueName, $"\"{exePath}\"");
    }
}

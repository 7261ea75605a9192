using ScreenLock.Models;
using ScreenLock.Views;
using Screen = System.Windows.Forms.Screen;

namespace ScreenLock.Services;

/// <summary>
/// Owns the lock: one LockWindow per covered monitor, and the PIN and master-code checks that
/// close them again.
/// </summary>
public class LockController
{
    private readonly List<LockWindow> _windows = new();

    public LockController(AppSettings settings) => Settings = settings;

    public AppSettings Settings { get; set; }
    public bool IsLocked { get; private set; }
    public bool CanLock => !string.IsNullOrEmpty(Settings.PinHash);

    public event Action<bool>? LockStateChanged;
    public event Action? MasterUnlocked;

    public void Lock()
    {
        if (IsLocked || !CanLock) return;
        IsLocked = true;
        // The primary comes last, so its window with the pad is shown last and keeps the focus.
        foreach (var screen in Screen.AllScreens.Where(s => Settings.LockAllScreens || s.Primary).OrderBy(s => s.Primary))
        {
            var b = screen.Bounds;
            var monitor = new MonitorInfo(screen.DeviceName, b.X, b.Y, b.Width, b.Height, screen.Primary);
            // Only the primary monitor gets the keypad; the others are blank covers.
            _windows.Add(new LockWindow(monitor, Settings, showPad: screen.Primary, TryUnlock, TryMasterUnlock));
        }
        foreach (var window in _windows)
            window.Show();
        LockStateChanged?.Invoke(true);
    }

    public void Unlock()
    {
        if (!IsLocked) return;
        IsLocked = false;
        foreach (var window in _windows)
            window.ForceClose();
        _windows.Clear();
        LockStateChanged?.Invoke(false);
    }

    private bool TryUnlock(string pin)
    {
        if (!PinHasher.Verify(pin, Settings.PinHash, Settings.PinSalt)) return false;
        Unlock();
        return true;
    }

    private bool TryMasterUnlock(string letters)
    {
        var code = Settings.MasterCode;
        if (string.IsNullOrEmpty(code) || !letters.EndsWith(code, StringComparison.OrdinalIgnoreCase)) return false;
        // Raised while still locked, so App queues its settings window until the unlock is done.
        MasterUnlocked?.Invoke();
        Unlock();
        return true;
    }
}

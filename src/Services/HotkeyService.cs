using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace ScreenLock.Services;

/// <summary>
/// One system-wide hotkey, registered on a message-only window of its own.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int HotkeyId = 1;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private readonly HwndSource _window;
    private bool _registered;

    public event Action? Pressed;

    public HotkeyService()
    {
        _window = new HwndSource(new HwndSourceParameters("Screen Lock hotkey") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _window.AddHook(WndProc);
    }

    /// <summary>
    /// Replaces any earlier hotkey with one such as "Ctrl+Alt+L". False when the text doesn't
    /// parse or another app holds the combination.
    /// </summary>
    public bool Apply(string hotkey)
    {
        Unregister();
        KeyGesture? gesture;
        try
        {
            gesture = new KeyGestureConverter().ConvertFromInvariantString(hotkey) as KeyGesture;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException)
        {
            return false;
        }
        if (gesture == null || gesture.Key == Key.None) return false;
        // WPF's ModifierKeys share their bit values with RegisterHotKey's MOD_ALT, MOD_CONTROL,
        // MOD_SHIFT and MOD_WIN.
        _registered = RegisterHotKey(_window.Handle, HotkeyId, (uint)gesture.Modifiers,
                                     (uint)KeyInterop.VirtualKeyFromKey(gesture.Key));
        return _registered;
    }

    public void Dispose()
    {
        Unregister();
        _window.RemoveHook(WndProc);
        _window.Dispose();
    }

    private void Unregister()
    {
        if (!_registered) return;
        UnregisterHotKey(_window.Handle, HotkeyId);
        _registered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            Pressed?.Invoke();
            handled = true;
        }
        return IntPtr.Zero;
    }
}

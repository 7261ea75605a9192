using System.Runtime.InteropServices;

namespace ScreenLock.Services;

/// <summary>
/// Places a window over exact pixel bounds, which WPF's device-independent Left/Top cannot do
/// across monitors with different DPI.
/// </summary>
public static class WindowPlacement
{
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    public static void PlaceTopmost(IntPtr hwnd, int x, int y, int width, int height)
        => SetWindowPos(hwnd, HWND_TOPMOST, x, y, width, height, SWP_SHOWWINDOW);
}

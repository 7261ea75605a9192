/*
 * Saves PNGs of the first-run PIN dialog, the settings and About views and a lock screen into a
 * given directory. Each window is shown topmost and centred, and the dispatcher is pumped so it
 * can render. Its on-screen rectangle is then taken from DWM, the screen pixels there are copied
 * to a file, and the window is closed. `SampleSettings` gives the windows filled-in content.
 * `LockWindow.ScreenshotMode` is set before the lock window is built so it skips monitor
 * placement.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ScreenLock.Models;
using ScreenLock.Services;
using ScreenLock.Views;

namespace ScreenLock;

/// <summary>
/// Developer helper (invoked with --shots): renders the app's windows off-screen and
/// captures their true pixels via DWM, for README documentation. Never runs in normal use.
/// </summary>
internal static class ScreenshotRunner
{
    /// <summary>
    /// DWM attribute for the visible frame rectangle, which excludes the invisible resize borders
    /// that `GetWindowRect` includes.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    private struct RECT { public int Left, Top, Right, Bottom; }

    public static void Run(string outDir)
    {
        // Does nothing if the directory already exists.
        Directory.CreateDirectory(outDir);
        var settings = SampleSettings();

        Capture(new SetPinDialog(firstRun: true), null, null,
            Path.Combine(outDir, "01-firstrun-pin.png"));
        Capture(new SettingsWindow(settings, showAbout: false), 560, 720,
            Path.Combine(outDir, "10-settings.png"));
        Capture(new SettingsWindow(settings, showAbout: true), 560, 720,
            Path.Combine(outDir, "11-about.png"));

        // A static flag; it stays set for the rest of the process.
        LockWindow.ScreenshotMode = true;
        // The lock window gets a fixed 1280×800 monitor and two callbacks that always return
        // false, so no input can unlock it. `ForceClose` in `Capture` is the only way out.
        Capture(new LockWindow(new MonitorInfo(@"\\.\DISPLAY1", 0, 0, 1280, 800, true), settings, true, _ => false, _ => false), 1280, 800,
            Path.Combine(outDir, "02-lockscreen.png"));
    }

    private static AppSettings SampleSettings()
    {
        var (hash, salt) = PinHasher.Hash("2468");
        return new AppSettings
        {
            PinHash = hash,
            PinSalt = salt,
            MessageText = "Screen locked – please wait for the technical team.",
            LockAllScreens = true,
            Osc = new OscSettings { Enabled = true, ListenPort = 9000 },
        };
    }

    /// <summary>
    /// A null width or height keeps the window's own size for that dimension.
    /// </summary>
    private static void Capture(Window w, int? width, int? height, string path)
    {
        if (width.HasValue) w.Width = width.Value;
        if (height.HasValue) w.Height = height.Value;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        w.Show();
        w.Activate();
        // Gives layout and rendering time to settle before pixels are read; the 120 ms after
        // closing lets the close complete before the next window.
        Pump(650);

        SaveWindow(w, path);

        if (w is LockWindow lw) lw.ForceClose();
        else w.Close();
        Pump(120);
    }

    private static void SaveWindow(Window w, string path)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // A nonzero HRESULT from DWM falls back to `GetWindowRect`, which includes the invisible
        // borders. A zero or negative size skips the file.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var r,
            Marshal.SizeOf<RECT>()) != 0)
        {
            GetWindowRect(hwnd, out r);
        }

        var width = r.Right - r.Left;
        var height = r.Bottom - r.Top;
        if (width <= 0 || height <= 0) return;

        using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
            g.CopyFromScreen(r.Left, r.Top, 0, 0, new System.Drawing.Size(width, height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Repeatedly pushes a nested dispatcher frame that ends once queued Background-priority work
    /// has run, so pending layout and render work is processed. It sleeps 25 ms between rounds
    /// until `ms` milliseconds have passed.
    /// </summary>
    private static void Pump(int ms)
    {
        var end = Environment.TickCount + ms;
        while (Environment.TickCount < end)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Thread.Sleep(25);
        }
    }
}

/*
 * Runs the screen-lock app from the system tray. At startup it takes the single-instance lock and
 * loads settings. It then wires the hotkey, OSC listener and lock controller events to UI-thread
 * handlers and builds the tray icon. A PIN must exist before the hotkey, OSC listener and
 * autostart entry are applied. One `_settings` instance is shared with the controller and the
 * settings window. After a confirmed settings dialog it is saved and every dependent service is
 * re-applied. `OnExit` unlocks and disposes whatever startup managed to create.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using ScreenLock.Models;
using ScreenLock.Services;
using ScreenLock.Views;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace ScreenLock;

public partial class App : Application
{
    // ---- state ---------------------------------------------------------------

    private readonly SettingsService _settingsService = new();
    /// <summary>
    /// Replaced by the loaded settings at startup. That same instance is then edited in place by
    /// the PIN and settings dialogs and handed to the controller.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// These fields are assigned only in `OnStartup`. Startup can return early, before they are
    /// set, so `OnExit` uses null checks on them.
    /// </summary>
    private LockController _controller = null!;
    private readonly OscServer _osc = new();
    private HotkeyService _hotkey = null!;
    private NotifyIcon _tray = null!;
    /// <summary>
    /// Guards against re-entry, because the tray menu and the master unlock can both call
    /// `OpenSettings` while its modal dialog is already showing.
    /// </summary>
    private bool _settingsOpen;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Developer helper: `--shots <dir>` renders the app's windows off-screen and captures
        // pixel-perfect PNGs via DWM (used to keep README screenshots current). Never runs
        // in normal use.
        if (e.Args.Length >= 2 && e.Args[0] == "--shots")
        {
            // This branch returns before `SingleInstance.TryAcquire`, so a screenshot run never
            // takes the instance lock.
            ScreenshotRunner.Run(e.Args[1]);
            Shutdown();
            return;
        }

        // A second instance exits quietly; `OnExit` still runs for it.
        if (!SingleInstance.TryAcquire())
        {
            Shutdown();
            return;
        }

        _settings = _settingsService.Load();
        _controller = new LockController(_settings);
        _controller.LockStateChanged += OnLockStateChanged;
        // `BeginInvoke` queues `OpenSettings` to run after the controller's event handler returns,
        // rather than showing a modal dialog from inside it.
        _controller.MasterUnlocked += () => Dispatcher.BeginInvoke(() => OpenSettings());

        _hotkey = new HotkeyService();
        // `Invoke` blocks the hotkey's calling thread until `LockNow` has finished on the UI
        // thread.
        _hotkey.Pressed += () => Dispatcher.Invoke(LockNow);

        _osc.MessageReceived += OnOscMessage;
        _osc.Error += msg => Dispatcher.Invoke(() => Notify("OSC", msg, ToolTipIcon.Warning));

        // Must come before any `Notify` call, since `Notify` writes to `_tray`.
        BuildTray();

        // First run: a PIN is mandatory before the app can lock the screen.
        if (string.IsNullOrEmpty(_settings.PinHash))
        {
            // Cancelling this first-run dialog shuts the app down, so the code below always runs
            // with a PIN set.
            var dialog = new SetPinDialog(firstRun: true);
            if (dialog.ShowDialog() == true)
            {
                _settings.PinHash = dialog.PinHash;
                _settings.PinSalt = dialog.PinSalt;
                _settingsService.Save(_settings);
            }
            else
            {
                MessageBox.Show(
                    "Screen Lock needs an unlock PIN to run. No PIN was set, so the app will now close.",
                    "Screen Lock", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        // The hotkey, OSC and autostart settings are applied only after the PIN check has passed.
        ApplyHotkey();
        ApplyOsc();
        // An empty path is passed when the process path is unknown.
        StartupRegistry.Apply(_settings.StartWithWindows, Environment.ProcessPath ?? "");

        Notify("Screen Lock",
               "Running in the tray. Double-click the icon or press the hotkey to lock.",
               ToolTipIcon.Info);
    }

    /// <summary>
    /// A missing resource or any exception while reading it yields `SystemIcons.Application`.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        // Packaged as a WPF resource; falls back to the stock icon.
        try
        {
            var resource = GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (resource?.Stream is { } stream)
            {
                using (stream)
                    return new Icon(stream);
            }
        }
        catch
        {
            // ignore – use the fallback icon
        }
        return SystemIcons.Application;
    }

    // ---- tray ----------------------------------------------------------------

    private void BuildTray()
    {
        _tray = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            Text = "Screen Lock",
            Visible = true,
        };

        var menu = new ContextMenuStrip();
        // Every tray entry and the double-click route into the same methods used by the hotkey and
        // OSC.
        menu.Items.Add("Lock now", null, (_, _) => LockNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        menu.Items.Add("About", null, (_, _) => OpenSettings(showAbout: true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;

        _tray.DoubleClick += (_, _) => LockNow();
    }

    private void OnLockStateChanged(bool locked)
    {
        _tray.Text = locked
            ? "Screen Lock — LOCKED"
            : "Screen Lock";
    }

    // ---- actions -------------------------------------------------------------

    private void LockNow()
    {
        // Locking while already locked does nothing. When `CanLock` is false the user is asked for
        // a PIN, and `CanLock` is checked again afterwards. If it is still false, nothing is
        // locked.
        if (_controller.IsLocked) return;
        if (!_controller.CanLock)
        {
            EnsurePinThenSave();
            if (!_controller.CanLock) return;
        }
        _controller.Lock();
    }

    private void OpenSettings(bool showAbout = false)
    {
        // Settings cannot open while the screen is locked.
        if (_settingsOpen || _controller.IsLocked) return;
        _settingsOpen = true;
        try
        {
            // Only a `true` result saves. The settings are then given back to the controller, and
            // the hotkey, OSC and autostart are re-applied in that order.
            if (new SettingsWindow(_settings, showAbout).ShowDialog() == true)
            {
                _settingsService.Save(_settings);
                _controller.Settings = _settings;
                ApplyHotkey();
                ApplyOsc();
                StartupRegistry.Apply(_settings.StartWithWindows, Environment.ProcessPath ?? "");
            }
        }
        finally
        {
            // Cleared in `finally` so a failing dialog does not leave settings blocked for good.
            _settingsOpen = false;
        }
    }

    private void EnsurePinThenSave()
    {
        var dialog = new SetPinDialog();
        if (dialog.ShowDialog() == true)
        {
            _settings.PinHash = dialog.PinHash;
            _settings.PinSalt = dialog.PinSalt;
            _settingsService.Save(_settings);
        }
    }

    private void ExitApp()
    {
        // Unlocks before shutting down. `OnExit` repeats the unlock inside try/catch.
        _controller.Unlock();
        Shutdown();
    }

    private void ApplyHotkey()
    {
        // A failed registration is reported only as a balloon; locking from the tray still works.
        if (!_hotkey.Apply(_settings.Hotkey))
        {
            Notify("Screen Lock",
                   "The lock hotkey could not be registered (in use by another app?).",
                   ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Called at startup and after each saved settings change. It starts the listener on the
    /// configured port, or stops it when OSC is disabled.
    /// </summary>
    private void ApplyOsc()
    {
        if (_settings.Osc.Enabled)
        {
            _osc.Start(_settings.Osc.ListenPort);
        }
        else
        {
            _osc.Stop();
        }
    }

    private void OnOscMessage(OscMessage msg)
    {
        // Handled on the UI thread. Addresses are compared case-insensitively, and the lock
        // address is tested first. If both addresses are the same, that message always locks. An
        // unlock address is ignored unless `AllowRemoteUnlock` is set, and any other address does
        // nothing.
        Dispatcher.BeginInvoke(() =>
        {
            if (string.Equals(msg.Address, _settings.Osc.LockAddress, StringComparison.OrdinalIgnoreCase))
            {
                LockNow();
            }
            else if (string.Equals(msg.Address, _settings.Osc.UnlockAddress, StringComparison.OrdinalIgnoreCase)
                     && _settings.Osc.AllowRemoteUnlock)
            {
                _controller.Unlock();
            }
        });
    }

    private void Notify(string title, string text, ToolTipIcon icon)
    {
        _tray.BalloonTipTitle = title;
        _tray.BalloonTipText = text;
        _tray.BalloonTipIcon = icon;
        // A single tray icon is reused, so each call overwrites the previous balloon's title, text
        // and icon; 4000 is the timeout in ms.
        _tray.ShowBalloonTip(4000);
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Also runs after an early shutdown, when the controller, hotkey and tray may still be
        // unset.
        try { _controller?.Unlock(); } catch { /* shutting down anyway */ }
        _osc.Dispose();
        _hotkey?.Dispose();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        SingleInstance.Release();
    }
}

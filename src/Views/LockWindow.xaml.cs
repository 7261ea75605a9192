/*
 * Covers one monitor while the screen is locked. With `showPad` it shows the message, a clock, PIN
 * dots and a keypad, and accepts keyboard input. Without it the panel is collapsed and keys are
 * ignored. Digits collect in `_entered`, up to 12 of them, and are checked by the `_tryUnlock`
 * callback on submit. Shift+letters go to a separate rolling buffer passed to `_tryMasterUnlock`
 * after every keystroke. The window cancels every close except through `ForceClose`, and it places
 * itself topmost over the monitor bounds once its handle exists, unless `ScreenshotMode` is set.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ScreenLock.Models;
using ScreenLock.Services;

namespace ScreenLock.Views;

public partial class LockWindow : Window
{
    /// <summary>
    /// Digits typed beyond this length are ignored.
    /// </summary>
    internal const int MaxPinLength = 12;

    /// <summary>
    /// Only this many of the latest Shift+letters are kept for the master code.
    /// </summary>
    internal const int MaxMasterCodeLength = 16;

    private readonly MonitorInfo _monitor;
    private readonly bool _showPad;
    private readonly Func<string, bool> _tryUnlock;
    private readonly Func<string, bool> _tryMasterUnlock;
    /// <summary>
    /// Created only when the pad is shown, so it stays null otherwise; `OnClosing` stops it with
    /// `?.`.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private bool _allowClose;
    private string _entered = "";
    private string _master = "";

    /// <summary>
    /// Zero until `OnSourceInitialized` has run.
    /// </summary>
    public IntPtr Hwnd { get; private set; }

    public LockWindow(MonitorInfo monitor, AppSettings settings, bool showPad, Func<string, bool> tryUnlock, Func<string, bool> tryMasterUnlock)
    {
        InitializeComponent();
        _monitor = monitor;
        _showPad = showPad;
        _tryUnlock = tryUnlock;
        _tryMasterUnlock = tryMasterUnlock;

        ApplyBackground(settings);

        if (showPad)
        {
            MessageText.Text = settings.MessageText;
            BuildKeypad();
            UpdateDots();
            _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clock.Tick += (_, _) => UpdateClock();
            _clock.Start();
            UpdateClock();
            // Activating and focusing on load lets keystrokes reach `PreviewKeyDown` without a
            // click first.
            Loaded += (_, _) =>
            {
                Activate();
                Keyboard.Focus(this);
            };
        }
        else
        {
            Panel.Visibility = Visibility.Collapsed;
        }

        // Hooked for every window; the handler returns at once when there is no pad.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void ApplyBackground(AppSettings settings)
    {
        // A blank or missing path keeps the default background. `OnLoad` reads the whole file
        // during `EndInit`, and `Freeze` makes the image immutable.
        if (!string.IsNullOrWhiteSpace(settings.LockImagePath) && File.Exists(settings.LockImagePath))
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(settings.LockImagePath);
                bmp.EndInit();
                bmp.Freeze();
                BackgroundImage.Source = bmp;
                BackgroundImage.Visibility = Visibility.Visible;
            }
            catch
            {
                // Unreadable image – keep the default background.
            }
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Skipping placement leaves the window centred where `ScreenshotRunner.Capture` puts it.
        if (ScreenshotMode) return;
        WindowPlacement.PlaceTopmost(Hwnd, _monitor.X, _monitor.Y, _monitor.Width, _monitor.Height);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Alt+F4 or any other `Close` call is cancelled until `ForceClose` sets `_allowClose`.
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }

        _clock?.Stop();
        base.OnClosing(e);
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Static, so it affects every `LockWindow` in the process.
    /// </summary>
    public static bool ScreenshotMode;

    // ---- input --------------------------------------------------------------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_showPad) return;

        // Checked before digits. The letter is its offset from `Key.A`: Shift+C gives `'A' + 2 =
        // 'C'`. After a 17th letter the oldest is dropped, keeping the last 16. The callback's
        // result is not used here.
        if (e.Key >= Key.A && e.Key <= Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            _master += (char)('A' + (e.Key - Key.A));
            if (_master.Length > MaxMasterCodeLength)
                _master = _master[^MaxMasterCodeLength..];
            _tryMasterUnlock(_master);
            e.Handled = true;
            return;
        }

        // The top-row keys and the numpad keys map to the same digit: `NumPad7 − NumPad0 = 7`
        // gives `'7'`. Digit keys land here even with Shift held.
        if (e.Key >= Key.D0 && e.Key <= Key.D9)
        {
            AppendDigit((char)('0' + (e.Key - Key.D0)));
            e.Handled = true;
        }
        else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
        {
            AppendDigit((char)('0' + (e.Key - Key.NumPad0)));
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            // Backspace on an empty entry changes nothing but still redraws the dots.
            if (_entered.Length > 0) _entered = _entered[..^1];
            UpdateDots();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Submit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true; // never close on its own
        }
    }

    private void AppendDigit(char c)
    {
        // Typing again clears any earlier error text.
        if (_entered.Length >= MaxPinLength) return;
        _entered += c;
        ClearError();
        UpdateDots();
    }

    private void Submit()
    {
        // An empty entry is ignored. A rejected PIN clears the whole entry rather than only its
        // last digit.
        if (_entered.Length == 0) return;
        if (_tryUnlock(_entered)) return; // unlocking closes us
        // Wrong PIN.
        _entered = "";
        UpdateDots();
        ShowError("Incorrect PIN");
        ShakePanel();
    }

    // ---- UI ----------------------------------------------------------------

    private void UpdateClock()
    {
        var now = DateTime.Now;
        // 24-hour time; day and month names follow the current culture.
        ClockText.Text = now.ToString("HH:mm", CultureInfo.CurrentCulture);
        DateText.Text = now.ToString("dddd, d MMMM", CultureInfo.CurrentCulture);
    }

    private void UpdateDots()
    {
        Dots.Children.Clear();
        // At least four dots are drawn. Two digits show 2 filled of 4, and six digits show 6
        // filled, so only the length is visible.
        var slots = Math.Max(_entered.Length, 4);
        for (var i = 0; i < slots; i++)
        {
            var filled = i < _entered.Length;
            Dots.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(6, 0, 6, 0),
                Stroke = Brush("#6e7585"),
                StrokeThickness = 1.5,
                Fill = filled ? Brush("#7c5cff") : Brushes.Transparent,
            });
        }
    }

    private void BuildKeypad()
    {
        // Buttons are added to `Keypad` in this array order.
        string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", "✓" };
        foreach (var key in keys)
            Keypad.Children.Add(MakeKey(key));
    }

    private Button MakeKey(string label)
    {
        var button = new Button
        {
            Content = label,
            FontSize = 22,
            Width = 86,
            Height = 64,
            Margin = new Thickness(6),
            Foreground = Brush("#e6e8ec"),
            Background = Brush("#1d222b"),
            BorderBrush = Brush("#2a3140"),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
        };

        // Replaces the default button template with a rounded `Border` bound to the button's own
        // background, border brush and thickness, with the label centred inside it.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Button.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Button.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        button.Template = template;

        button.Click += (_, _) => OnKey(label);
        return button;
    }

    private void OnKey(string label)
    {
        switch (label)
        {
            case "⌫":
                if (_entered.Length > 0) _entered = _entered[..^1];
                UpdateDots();
                break;
            case "✓":
                Submit();
                break;
            default:
                // Any label other than the two symbols is a single digit.
                AppendDigit(label[0]);
                break;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
    }

    private void ClearError() => ErrorText.Text = "";

    /// <summary>
    /// Seven keyframes 45 ms apart give a 270 ms horizontal shake that decays back to 0. Each call
    /// installs a new transform, replacing the previous one.
    /// </summary>
    private void ShakePanel()
    {
        var t = new TranslateTransform();
        Panel.RenderTransform = t;
        var animation = new DoubleAnimationUsingKeyFrames();
        double[] offsets = { 0, -10, 9, -7, 5, -3, 0 };
        var time = TimeSpan.Zero;
        foreach (var offset in offsets)
        {
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(offset, KeyTime.FromTimeSpan(time)));
            time += TimeSpan.FromMilliseconds(45);
        }
        t.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    /// <summary>
    /// Builds a new converter on each call; the cast assumes the string names a solid colour.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}

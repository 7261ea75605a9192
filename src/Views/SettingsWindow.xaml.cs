/*
 * A dialog that copies every AppSettings value into its controls when built, lets the user pick a
 * lock image and set a new PIN through SetPinDialog, and on Save checks the port and master code
 * before writing all fields back into the same AppSettings object. A PIN change waits in two
 * fields that start as the stored hash and salt, so saving without changing the PIN writes the old
 * pair back. Setting DialogResult to true tells the caller of ShowDialog that the settings
 * changed.
 */
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using ScreenLock.Models;

namespace ScreenLock.Views;

/// <summary>
/// Edits the settings in place: nothing is written into the given object until Save passes its
/// checks, so Cancel leaves it, PIN included, as it was.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Copies of the stored pair, replaced only by a confirmed SetPinDialog.
    /// </summary>
    private string? _pinHash;
    private string? _pinSalt;

    public SettingsWindow(AppSettings settings, bool showAbout)
    {
        InitializeComponent();
        _settings = settings;
        _pinHash = settings.PinHash;
        _pinSalt = settings.PinSalt;

        MessageTextBox.Text = settings.MessageText;
        ImagePathBox.Text = settings.LockImagePath ?? "";
        AllScreensBox.IsChecked = settings.LockAllScreens;
        HotkeyBox.Text = settings.Hotkey;
        MasterCodeBox.Text = settings.MasterCode;
        StartWithWindowsBox.IsChecked = settings.StartWithWindows;
        OscEnabledBox.IsChecked = settings.Osc.Enabled;
        PortBox.Text = settings.Osc.ListenPort.ToString();
        LockAddressBox.Text = settings.Osc.LockAddress;
        UnlockAddressBox.Text = settings.Osc.UnlockAddress;
        RemoteUnlockBox.IsChecked = settings.Osc.AllowRemoteUnlock;

        // Shows the executing assembly's version.
        VersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}";
        if (showAbout) Tabs.SelectedItem = AboutTab;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*" };
        if (dialog.ShowDialog(this) == true)
            ImagePathBox.Text = dialog.FileName;
    }

    private void OnChangePin(object sender, RoutedEventArgs e)
    {
        // Kept here until Save, so Cancel also drops a changed PIN.
        var dialog = new SetPinDialog { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _pinHash = dialog.PinHash;
            _pinSalt = dialog.PinSalt;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Port "80" passes; "0", "70000" and "abc" stop here with the dialog left open.
        if (!int.TryParse(PortBox.Text.Trim(), out var port) || port < 1 || port > 65535)
        {
            ErrorText.Text = "The listen port must be a number from 1 to 65535.";
            return;
        }
        var masterCode = MasterCodeBox.Text.Trim();
        // An empty code passes because All is true on no letters, which turns master unlock off;
        // "OPEN" passes, "OPEN1" and "OP EN" fail.
        if (masterCode.Length > LockWindow.MaxMasterCodeLength || !masterCode.All(char.IsAsciiLetter))
        {
            ErrorText.Text = $"The master code may hold only letters, at most {LockWindow.MaxMasterCodeLength}.";
            return;
        }

        _settings.MessageText = MessageTextBox.Text;
        // Whitespace-only text clears the image path to null.
        _settings.LockImagePath = string.IsNullOrWhiteSpace(ImagePathBox.Text) ? null : ImagePathBox.Text.Trim();
        _settings.LockAllScreens = AllScreensBox.IsChecked == true;
        // The hotkey is only trimmed here and is not checked.
        _settings.Hotkey = HotkeyBox.Text.Trim();
        _settings.MasterCode = masterCode;
        _settings.StartWithWindows = StartWithWindowsBox.IsChecked == true;
        _settings.Osc.Enabled = OscEnabledBox.IsChecked == true;
        _settings.Osc.ListenPort = port;
        _settings.Osc.LockAddress = LockAddressBox.Text.Trim();
        _settings.Osc.UnlockAddress = UnlockAddressBox.Text.Trim();
        _settings.Osc.AllowRemoteUnlock = RemoteUnlockBox.IsChecked == true;
        // Both checks above run before the first write, so a rejected Save leaves the object
        // untouched.
        _settings.PinHash = _pinHash;
        _settings.PinSalt = _pinSalt;
        DialogResult = true;
    }
}

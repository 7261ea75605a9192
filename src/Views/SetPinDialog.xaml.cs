using System.Windows;
using ScreenLock.Services;

namespace ScreenLock.Views;

/// <summary>
/// Asks for a new unlock PIN twice. Only its hash and salt leave the dialog.
/// </summary>
public partial class SetPinDialog : Window
{
    // The lock window shows at least four dots and takes at most LockWindow.MaxPinLength digits.
    private const int MinPinLength = 4;

    public string? PinHash { get; private set; }
    public string? PinSalt { get; private set; }

    public SetPinDialog(bool firstRun = false)
    {
        InitializeComponent();
        if (firstRun) FirstRunText.Visibility = Visibility.Visible;
        Loaded += (_, _) => PinBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password;
        if (pin.Length < MinPinLength || pin.Length > LockWindow.MaxPinLength || !pin.All(char.IsAsciiDigit))
        {
            ErrorText.Text = $"The PIN must be {MinPinLength} to {LockWindow.MaxPinLength} digits.";
            return;
        }
        if (pin != RepeatBox.Password)
        {
            ErrorText.Text = "The two PINs don't match.";
            return;
        }
        (PinHash, PinSalt) = PinHasher.Hash(pin);
        DialogResult = true;
    }
}

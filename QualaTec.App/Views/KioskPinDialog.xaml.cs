/*
 * Collects a numeric PIN of up to eight digits in a modal window. Input comes from an on-screen
 * keypad and from the physical keyboard or a keyboard-wedge scanner through the preview key
 * handler. Both paths feed AppendDigit, BackspaceDigit and Submit, which share the private _pin
 * buffer and redraw the masked display after each change. Prompt shows the dialog and returns the
 * buffer only when Submit closed it with a true DialogResult. Cancel, Escape or closing the window
 * gives null.
 */
using System.Windows;
using QualaTec.App.Services;

namespace QualaTec.App.Views;

public partial class KioskPinDialog : Window
{
    private const int MaxPinLength = 8;
    private string _pin = string.Empty;

    public KioskPinDialog()
    {
        InitializeComponent();
        // Focusing the window on Loaded gives it keyboard focus, so typed or scanned digits reach
        // the preview handler without a click first.
        Loaded += (_, _) =>
        {
            ErrorText.Visibility = Visibility.Collapsed;
            UpdatePinDisplay();
            Focus();
        };
    }

    public string? EnteredPin { get; private set; }

    public bool IsConfirmed { get; private set; }

    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e) => Submit();

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        DialogResult = false;
        Close();
    }

    private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Space submits as well as Enter. Each key handled here sets Handled, so the matching
        // KeyDown does not also reach focused controls.
        if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)
        {
            Submit();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Back)
        {
            BackspaceDigit();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            CancelButton_OnClick(sender, e);
            e.Handled = true;
            return;
        }

        // Only keys the helper maps to a digit character are taken; anything else is left
        // unhandled and continues routing.
        if (BarcodeWedgeKeyHelper.TryGetChar(e, out var c) && char.IsDigit(c))
        {
            AppendDigit(c.ToString());
            e.Handled = true;
        }
    }

    private void PinKeypad_OnDigitPressed(object sender, Controls.DigitPressedRoutedEventArgs e) =>
        AppendDigit(e.Digit);

    private void PinKeypad_OnBackspacePressed(object sender, RoutedEventArgs e) => BackspaceDigit();

    private void PinKeypad_OnSubmitPressed(object sender, RoutedEventArgs e) => Submit();

    private void AppendDigit(string digit)
    {
        // Digits past the eighth are dropped silently, e.g. a ninth scanned digit leaves
        // "12345678" unchanged.
        if (_pin.Length >= MaxPinLength)
            return;

        _pin += digit;
        UpdatePinDisplay();
    }

    private void BackspaceDigit()
    {
        if (_pin.Length == 0)
            return;

        // The range drops the last character, e.g. "1234" becomes "123"; the empty check above
        // keeps it from running on "".
        _pin = _pin[..^1];
        UpdatePinDisplay();
    }

    private void UpdatePinDisplay()
    {
        // The digits themselves are never shown: three entered digits render as "●●●", and an
        // empty buffer renders as a dash.
        PinDisplay.Text = _pin.Length == 0
            ? "—"
            : new string('●', _pin.Length);
    }

    /// <summary>
    /// Replaces the buffer as given, without the length cap or digit check that AppendDigit
    /// applies.
    /// </summary>
    public void SetPreviewPin(string pin)
    {
        _pin = pin;
        UpdatePinDisplay();
    }

    /// <summary>
    /// An empty buffer still confirms, so Prompt can return an empty string rather than null.
    /// </summary>
    private void Submit()
    {
        EnteredPin = _pin;
        IsConfirmed = true;
        DialogResult = true;
        Close();
    }

    public static string? Prompt(Window? owner)
    {
        var dialog = new KioskPinDialog();
        // Owner is set only for a window that is loaded and visible; otherwise the dialog is shown
        // unowned.
        if (owner is not null && owner.IsLoaded && owner.IsVisible)
            dialog.Owner = owner;

        return dialog.ShowDialog() == true ? dialog.EnteredPin : null;
    }
}

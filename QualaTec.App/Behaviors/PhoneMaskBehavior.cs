/*
 * Attached behavior that reformats a TextBox's text through RussianPhoneInput on every change and
 * keeps the caret beside the same digit. Setting IsEnabled to true caps MaxLength, hooks
 * TextChanged and GotKeyboardFocus, and formats any text already present. Setting it to false only
 * unhooks the handlers. ApplyMask writes the formatted text back, which raises TextChanged again,
 * so the private IsUpdating flag marks the box while it writes and the nested call returns at
 * once.
 */
using System.Windows;
using System.Windows.Controls;
using QualaTec.Core.Orders;

namespace QualaTec.App.Behaviors;

/// <summary>
/// Применяет маску +7 (XXX) XXX-XX-XX к TextBox.
/// Использование: <c>TextBox ... my:PhoneMaskBehavior.IsEnabled="True"</c>.
/// </summary>
public static class PhoneMaskBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(PhoneMaskBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Per-box re-entrancy flag stored as an attached property, so each TextBox carries its own
    /// state. It is private, so only ApplyMask sets it.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(PhoneMaskBehavior),
            new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);
    private static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
        {
            return;
        }

        // Removing both handlers before adding them keeps a repeated true from subscribing twice,
        // and leaves no handler when the value turns false.
        textBox.TextChanged -= OnTextChanged;
        textBox.GotKeyboardFocus -= OnGotKeyboardFocus;

        if (e.NewValue is true)
        {
            textBox.MaxLength = RussianPhoneInput.MaxFormattedLength;
            textBox.TextChanged += OnTextChanged;
            textBox.GotKeyboardFocus += OnGotKeyboardFocus;
            // Formats text set before the behavior was enabled, since no TextChanged fires for
            // that text.
            ApplyMask(textBox, moveCaretToEnd: false);
        }
    }

    private static void OnGotKeyboardFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // The hint is added only while the box is blank and has no tooltip, so a tooltip set
            // elsewhere is kept. Once set, it stays after typing.
            if (string.IsNullOrWhiteSpace(textBox.Text) && textBox.ToolTip == null)
            {
                textBox.ToolTip = "+7 (___) ___-__-__";
            }
        }
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            ApplyMask(textBox, moveCaretToEnd: false);
        }
    }

    private static void ApplyMask(TextBox textBox, bool moveCaretToEnd)
    {
        // True while this method assigns Text below, so the TextChanged raised by that assignment
        // stops here.
        if (GetIsUpdating(textBox))
        {
            return;
        }

        var raw = textBox.Text ?? string.Empty;
        var caret = textBox.CaretIndex;
        // The caret is turned into a digit count on the unformatted text, and
        // CaretIndexAfterDigitCount maps that count back into the formatted text.
        var digitsBefore = RussianPhoneInput.CountNationalDigitsBefore(raw, caret);
        var formatted = RussianPhoneInput.Format(raw);

        // Text that is already formatted is left alone: no write, no caret move and no further
        // TextChanged.
        if (string.Equals(raw, formatted, StringComparison.Ordinal))
        {
            return;
        }

        SetIsUpdating(textBox, true);
        try
        {
            textBox.Text = formatted;
            textBox.CaretIndex = moveCaretToEnd
                ? formatted.Length
                : RussianPhoneInput.CaretIndexAfterDigitCount(formatted, digitsBefore);
        }
        finally
        {
            // This is in finally so the flag clears even if the assignment throws. A flag left
            // true would block all later formatting for this box.
            SetIsUpdating(textBox, false);
        }
    }
}

/*
 * Turns WPF key events, such as those a barcode scanner produces by typing like a keyboard, into
 * single characters. Letters, top-row and numpad digits and a few punctuation keys are mapped; any
 * other key returns false with ch set to '\0'.
 */
using System.Windows.Input;

namespace QualaTec.App.Services;

internal static class BarcodeWedgeKeyHelper
{
    public static bool TryGetChar(KeyEventArgs e, out char ch)
    {
        ch = '\0';
        if (e.Key >= Key.A && e.Key <= Key.Z)
        {
            // Letter keys are consecutive in the enum, so Key.C, two past Key.A, gives 'C'.
            ch = (char)('A' + (e.Key - Key.A));
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Only Shift makes a letter upper case; Caps Lock is not consulted.
            if (shift)
                return true;

            ch = char.ToLowerInvariant(ch);
            return true;
        }

        if (e.Key >= Key.D0 && e.Key <= Key.D9)
        {
            // Digits ignore Shift, so Shift+1 still yields '1'.
            ch = (char)('0' + (e.Key - Key.D0));
            return true;
        }

        if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
        {
            ch = (char)('0' + (e.Key - Key.NumPad0));
            return true;
        }

        return e.Key switch
        {
            Key.OemOpenBrackets => TryAssign('[', out ch),
            Key.Oem6 => TryAssign(']', out ch),
            Key.OemMinus => TryAssign('-', out ch),
            Key.Subtract => TryAssign('-', out ch),
            Key.OemPlus => TryAssign('+', out ch),
            Key.Add => TryAssign('+', out ch),
            Key.OemPeriod => TryAssign('.', out ch),
            Key.Decimal => TryAssign('.', out ch),
            _ => false,
        };
    }

    /// <summary>
    /// Lets each switch arm set the out character and return true in one expression.
    /// </summary>
    private static bool TryAssign(char value, out char ch)
    {
        ch = value;
        return true;
    }
}

/*
 * Event data for NumericKeypad's DigitPressed routed event. It carries the pressed key's text as a
 * string, and the delegate gives handlers this typed argument.
 */
using System.Windows;

namespace QualaTec.App.Controls;

public delegate void DigitPressedEventHandler(object sender, DigitPressedRoutedEventArgs e);

/// <summary>RoutedEventArgs с цифрой, нажатой на цифровой клавиатуре.</summary>
public sealed class DigitPressedRoutedEventArgs : RoutedEventArgs
{
    public DigitPressedRoutedEventArgs(RoutedEvent routedEvent, string digit)
        : base(routedEvent)
    {
        Digit = digit;
    }

    public string Digit { get; }
}

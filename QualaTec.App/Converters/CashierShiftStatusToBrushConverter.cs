/*
 * One-way WPF converter that maps a cashier shift status to a brush for a status indicator. Each
 * brush is a settable property, so XAML can override the colours.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

using QualaTec.Core.Cashbox;

namespace QualaTec.App.Converters;

public sealed class CashierShiftStatusToBrushConverter : IValueConverter
{
    public Brush OpenBrush { get; set; } = Brushes.LimeGreen;
    public Brush ClosedBrush { get; set; } = Brushes.Orange;
    public Brush ErrorBrush { get; set; } = Brushes.OrangeRed;
    public Brush CheckingBrush { get; set; } = Brushes.Gold;
    public Brush UnknownBrush { get; set; } = Brushes.Gray;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, a value of another type, or an enum value outside the four handled cases all give
        // UnknownBrush.
        if (value is not CashierShiftStatus status)
        {
            return UnknownBrush;
        }

        return status switch
        {
            CashierShiftStatus.Open => OpenBrush,
            CashierShiftStatus.Closed => ClosedBrush,
            CashierShiftStatus.Error => ErrorBrush,
            CashierShiftStatus.Checking => CheckingBrush,
            _ => UnknownBrush,
        };
    }

    /// <summary>
    /// Converting back throws, so this converter only works in one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

using System.Globalization;
using System.Windows.Data;

namespace QualaTec.App.Converters;

/// <summary>
/// Ширина сетки сенсорной клавиатуры по (IsCompact, ActualWidth): компактная — не шире
/// CompactWidth, обычная — RegularWidth.
/// </summary>
public sealed class TouchKeypadWidthConverter : IMultiValueConverter
{
    private const double CompactWidth = 264;
    private const double RegularWidth = 360;

    /// <summary>
    /// Compact with ActualWidth 200 gives 200, and with 500 it gives 264. A zero or missing width
    /// gives 264. Regular mode ignores ActualWidth.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length > 0 && values[0] is true)
            return values.Length > 1 && values[1] is double actual && actual > 0 ? Math.Min(actual, CompactWidth) : CompactWidth;
        return RegularWidth;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

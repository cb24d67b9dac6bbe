/*
 * One-way converter that colours an indicator by connectivity level. The brushes are settable
 * properties, so markup can replace the defaults.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

using QualaTec.Core.Connectivity;

namespace QualaTec.App.Converters;

/// <summary>Нарисовать индикатор цветом по ConnectivityLevel.</summary>
public sealed class ConnectivityLevelToBrushConverter : IValueConverter
{
    public Brush OnlineBrush { get; set; } = Brushes.LimeGreen;
    public Brush OfflineBrush { get; set; } = Brushes.OrangeRed;
    public Brush CheckingBrush { get; set; } = Brushes.Gold;
    public Brush UnknownBrush { get; set; } = Brushes.Gray;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, a non-ConnectivityLevel value, or any level other than the three listed falls
        // through to UnknownBrush.
        if (value is not ConnectivityLevel level)
        {
            return UnknownBrush;
        }

        return level switch
        {
            ConnectivityLevel.Online => OnlineBrush,
            ConnectivityLevel.Offline => OfflineBrush,
            ConnectivityLevel.Checking => CheckingBrush,
            _ => UnknownBrush,
        };
    }

    /// <summary>
    /// Converting back throws, so this converter only works in one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QualaTec.App.Converters;

/// <summary>Внешний отступ сенсорной клавиатуры: компактная (true) — узкий, обычная — широкий.</summary>
public sealed class BoolToTouchOuterMarginConverter : IValueConverter
{
    /// <summary>
    /// Any value other than boolean true, including null or an unset binding, gets the wide margin
    /// of 16.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? new Thickness(4) : new Thickness(16);

    /// <summary>
    /// The converter is one-way only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

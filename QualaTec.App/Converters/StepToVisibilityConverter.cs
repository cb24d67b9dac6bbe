using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QualaTec.App.Converters;

/// <summary>Показать панель только на шаге, имя которого передано в ConverterParameter (напр. шаги стойки).</summary>
public sealed class StepToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString() == parameter?.ToString() ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

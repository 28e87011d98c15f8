/*
 * Shows a bound element only when its int, long, double or decimal value is above zero, and
 * collapses it otherwise; binding back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Futures.Module.Shared.Converters;

public class ZeroToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i)
            return i > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (value is long l)
            return l > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (value is double d)
            return d > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (value is decimal dec)
            return dec > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Other types, such as float, short or a numeric string, fall through to here and collapse
        // too.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

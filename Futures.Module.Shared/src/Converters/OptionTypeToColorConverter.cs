/*
 * Colors an option type green for call and red for put, accepting a char or a string, and returns
 * a white brush for anything it does not recognize. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 期权类型转颜色转换器
    /// 认购(C) -> 绿色
    /// 认沽(P) -> 红色
    /// </summary>
    public class OptionTypeToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A char must be exactly uppercase C or P; lowercase chars fall to white.
            if (value is char optionType)
            {
                return optionType switch
                {
                    'C' => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)), // 绿色
                    'P' => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)), // 红色
                    _ => new SolidColorBrush(Colors.White)
                };
            }


            if (value is string str)
            {
                // Upper-casing makes string matching case-insensitive, so "c", "Call" and "PUT"
                // all match, while padded text such as " C" does not.
                return str.ToUpper() switch
                {
                    "C" or "CALL" => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)), // 绿色
                    "P" or "PUT" => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)), // 红色
                    _ => new SolidColorBrush(Colors.White)
                };
            }

            return new SolidColorBrush(Colors.White);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Chooses a background brush for a contract type given as a char or a string: C gives green, P
 * gives red, F gives purple, and any other value or type gives grey. Unlike
 * OptionTypeToColorConverter, it adds F and falls back to grey instead of white.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 期权类型转背景色转换器
    /// </summary>
    public class OptionTypeToBgConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Char input is matched case-sensitively, so a lowercase c ends up grey.
            if (value is char optionType)
            {
                return optionType switch
                {
                    'C' => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)), // 绿色 - 认购
                    'P' => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)), // 红色 - 认沽
                    'F' => new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0)), // 紫色 - 期货
                    _ => new SolidColorBrush(Colors.Gray)
                };
            }
            if (value is string str)
            {
                // Strings are upper-cased first, but only single letters match, so "CALL" or "C "
                // with a trailing space still give grey.
                return str.ToUpper() switch
                {
                    "C" => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)), // 绿色 - 认购
                    "P" => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)), // 红色 - 认沽
                    "F" => new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0)), // 紫色 - 期货
                    _ => new SolidColorBrush(Colors.Gray)
                };
            }
            return new SolidColorBrush(Colors.Gray);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

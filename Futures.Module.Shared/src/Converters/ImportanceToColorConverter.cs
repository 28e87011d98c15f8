/*
 * Turns an importance level into a brush: the Chinese high, medium and low markers give red,
 * orange and green, and any other value, including null, gives dark grey. ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 重要性等级转颜色转换器
    /// </summary>
    public class ImportanceToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching uses the exact ToString text, so surrounding whitespace or any other
            // wording falls to grey.
            var importance = value?.ToString() ?? "";

            return importance switch
            {
                "高" => new SolidColorBrush(Color.FromRgb(244, 67, 54)),  // #F44336 红色
                "中" => new SolidColorBrush(Color.FromRgb(255, 152, 0)),   // #FF9800 橙色
                "低" => new SolidColorBrush(Color.FromRgb(76, 175, 80)),   // #4CAF50 绿色
                _ => new SolidColorBrush(Color.FromRgb(117, 117, 117))     // #757575 灰色
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

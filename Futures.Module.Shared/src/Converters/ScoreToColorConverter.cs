/*
 * Colors a fund score by threshold: 30 and above is red, 20 up to 30 is orange, 10 up to 20 is
 * blue, and anything lower is grey. It converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 资金评分转颜色转换器
    /// 评分越高颜色越醒目
    /// </summary>
    public class ScoreToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double is scored. An int or decimal score skips the thresholds and gets
            // Colors.Gray, so a score of 35 bound as int is not red.
            if (value is double score)
            {
                return score switch
                {
                    >= 30 => new SolidColorBrush(Color.FromRgb(244, 67, 54)),  // 红色 - 强势
                    >= 20 => new SolidColorBrush(Color.FromRgb(255, 152, 0)),   // 橙色 - 较强
                    >= 10 => new SolidColorBrush(Color.FromRgb(33, 150, 243)),  // 蓝色 - 一般
                    _ => new SolidColorBrush(Color.FromRgb(158, 158, 158))      // 灰色 - 弱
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

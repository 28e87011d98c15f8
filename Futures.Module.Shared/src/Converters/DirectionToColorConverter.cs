/*
 * Maps a position direction to a brush for display. The Chinese long marker gives red, the short
 * marker gives blue, and anything else gives grey; conversion only runs one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 多/空方向转颜色转换器
    /// </summary>
    public class DirectionToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value is compared by its ToString text, and null becomes the empty string so it
            // falls through to grey.
            var direction = value?.ToString() ?? "";

            return direction switch
            {
                "多" => new SolidColorBrush(Color.FromRgb(211, 47, 47)),  // #D32F2F 红色
                "空" => new SolidColorBrush(Color.FromRgb(25, 118, 210)),  // #1976D2 蓝色
                _ => new SolidColorBrush(Color.FromRgb(153, 153, 153))     // #999999 灰色
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

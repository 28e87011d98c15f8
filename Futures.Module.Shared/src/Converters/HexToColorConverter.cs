/*
 * Picks a cell background brush from two bound numbers, a share percentage and a position change.
 * The percentage sets how dark the shade is, and the sign of the change chooses the red or green
 * scale. Both scales have eight entries and share one index, so they must stay the same length.
 * Conversion only runs one way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 十六进制颜色字符串转颜色转换器
    /// 参数1: 占比百分比值 (double)
    /// 参数2: 持仓变化值 (double)
    /// </summary>
    public class HexToColorConverter : IMultiValueConverter
    {
        // 红色系: 浅 -> 深
        private static readonly Color[] RedGradient = new[]
        {
            Color.FromRgb(255, 235, 238),  // 浅粉
            Color.FromRgb(255, 205, 210),  // 粉色
            Color.FromRgb(239, 154, 154),  // 淡红
            Color.FromRgb(229, 115, 115),  // 红色
            Color.FromRgb(239, 83, 80),    // 深红
            Color.FromRgb(229, 57, 53),    // 很深红
            Color.FromRgb(198, 40, 40),    // 非常深红
            Color.FromRgb(183, 28, 28)     // 最深红
        };

        // 绿色系: 浅 -> 深
        private static readonly Color[] GreenGradient = new[]
        {
            Color.FromRgb(232, 245, 233),  // 浅绿
            Color.FromRgb(200, 230, 201),  // 淡绿
            Color.FromRgb(165, 214, 167),  // 浅绿
            Color.FromRgb(129, 199, 132),  // 绿色
            Color.FromRgb(102, 187, 106),  // 深绿
            Color.FromRgb(76, 175, 80),    // 很深绿
            Color.FromRgb(46, 125, 50),    // 非常深绿
            Color.FromRgb(27, 94, 32)      // 最深绿
        };

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than two bindings the result is light grey, while missing or non-double
            // values below default to zero.
            if (values.Length < 2)
                return new SolidColorBrush(Colors.LightGray);

            double percentage = 0;
            double positionDelta = 0;

            // 解析参数
            if (values[0] is double p)
                percentage = p;

            // A boxed int or float fails this check and stays zero, which then reads as red.
            if (values[1] is double d)
                positionDelta = d;

            // 0% 永久浅灰
            if (percentage <= 0)
                return new SolidColorBrush(Color.FromRgb(245, 245, 245));

            // 计算颜色索引 (0-7)
            percentage = Math.Clamp(percentage, 0, 100);
            // Scales 0–100 onto indexes 0–7 and truncates, e.g. 50 gives 3.5, so index 3; only
            // exactly 100 reaches index 7.
            int colorIndex = (int)((percentage / 100.0) * (RedGradient.Length - 1));
            colorIndex = Math.Clamp(colorIndex, 0, RedGradient.Length - 1);

            // 根据持仓变化选择红色/绿色
            Color color;
            // Zero change counts as an increase and uses red; only a negative change uses green.
            if (positionDelta >= 0)
            {
                color = RedGradient[colorIndex];
            }
            else
            {
                color = GreenGradient[colorIndex];
            }

            return new SolidColorBrush(color);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

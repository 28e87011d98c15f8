/*
 * Shows a decimal or double fraction as a two-place percentage and parses edited text back into a
 * decimal fraction, so a TextBox can be bound two-way to a ratio.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Futures.Module.Shared.Converters
{
    /// <summary>
    /// 百分比转换器
    /// 用于在 TextBox 中显示和编辑百分比
    /// </summary>
    public class PercentageToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 将 decimal/double 转换为百分比字符串 (例如: 0.005 → "0.50%")
            if (value is decimal decimalValue)
            {
                // The P2 format multiplies by 100 and uses the culture's percent symbol, e.g.
                // 0.005 becomes 0.50%.
                return decimalValue.ToString("P2", culture);
            }
            else if (value is double doubleValue)
            {
                return doubleValue.ToString("P2", culture);
            }
            // Null and other types display as zero.
            return "0.00%";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 将百分比字符串转换回 decimal (例如: "0.50%" → 0.005)
            if (value is string str)
            {
                // 去掉首尾空白和末尾的百分号
                var cleanStr = str.Trim().TrimEnd('%').Trim();

                if (decimal.TryParse(cleanStr,
                    NumberStyles.Float | NumberStyles.AllowThousands,
                    culture,
                    out decimal result))
                {
                    // 转换为小数 (0.50% → 0.005)
                    return result / 100;
                }
            }
            // Returning Binding.DoNothing on unparsable text leaves the bound source value
            // unchanged instead of writing zero.
            return Binding.DoNothing;
        }
    }
}

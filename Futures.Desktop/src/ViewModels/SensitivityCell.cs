/*
 * Holds one parameter-pair cell of a sensitivity grid. The value shows to two decimals (1.234
 * becomes "1.23"), and the caller supplies the colour.
 */
namespace Futures.Desktop.ViewModels;

/// <summary>
/// 敏感性热力图矩阵单元格
/// </summary>
public class SensitivityCell
{
    public double Value { get; set; }
    public string ValueDisplay => Value.ToString("F2");
    public string Param1Label { get; set; } = "";
    public string Param2Label { get; set; } = "";
    public string ColorHex { get; set; } = "#333";
}

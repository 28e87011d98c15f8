/*
 * Holds one year/month cell of a return heatmap. A return of exactly zero counts as a gain, so it
 * shows as "+0" on the green background.
 */
namespace Futures.Desktop.ViewModels;

/// <summary>
/// 月度收益热力图单格数据
/// </summary>
public class MonthlyReturnCell
{
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal Return { get; set; }
    public string ReturnDisplay => Return >= 0 ? $"+{Return:N0}" : $"{Return:N0}";
    public string ColorHex => Return >= 0 ? "#1B5E20" : "#B71C1C"; // 绿色 / 深红
    public string TextColor => "#FFFFFF";
    public string MonthAbbr { get; set; } = "";
}

namespace Futures.Desktop.ViewModels;

/// <summary>
/// 对比模式枚举
/// </summary>
public enum CompareMode
{
    /// <summary>单品种模式</summary>
    Single,
    /// <summary>环比模式</summary>
    DayOverDay,
    /// <summary>同比模式</summary>
    WeekOverWeek
}

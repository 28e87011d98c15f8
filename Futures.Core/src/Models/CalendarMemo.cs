/*
 * A dated note on the trading calendar, with its creation and last-update timestamps.
 */
namespace Futures.Core.Models;

/// <summary>
/// 交易日历备忘录
/// </summary>
public class CalendarMemo
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string MemoText { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

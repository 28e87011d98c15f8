/*
 * Pairs a month code with its display label for selection lists.
 */
namespace Futures.Core.Models;

/// <summary>
/// 合约月份选项（如 2509）
/// </summary>
public class ContractMonthItem
{
    public string MonthCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

namespace Futures.Core.Models;

/// <summary>
/// 自动执行日志还原出的一笔实盘交易（持仓中的交易 IsOpen = true，出场价与盈亏为 0）
/// </summary>
public record LiveTrade(
    string StrategyName,
    string ProductId,
    string Direction,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal PnLPercent,
    bool IsWin,
    bool IsOpen,
    double HoldingHours,
    decimal SlippagePercent);

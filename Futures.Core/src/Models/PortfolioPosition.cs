/*
 * Flattens two stored position kinds into one display row. FromTradingPosition maps a futures
 * position and FromSavedStrategy maps an option strategy; each copies the shared fields and keeps
 * its source in the matching reference property, leaving the other one null. The copied price, PnL
 * and trigger fields do not follow later changes to the source until the row is rebuilt.
 * ProductCardGroup bundles contract rows under one product for grouped display.
 */
using System;
using System.Collections.Generic;
using Futures.Core.Data;

namespace Futures.Core.Models;

/// <summary>
/// 统一持仓视图模型 - TradingPosition（期货）和 SavedStrategy（期权腿）的聚合。
/// 用于组合编辑器状态栏、导出动态填充、持仓面板等场景。
/// </summary>
public class PortfolioPosition
{
    public int Id { get; set; }
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>展示用名称：由品种代码转换为中文显示标签。</summary>
    public string ProductDisplayName => ProductChineseName.GetDisplayLabel(ProductId);
    public string Symbol { get; set; } = "";
    public string StrategyName { get; set; } = "";
    public string Direction { get; set; } = "";
    public AssetType AssetType { get; set; }

    public decimal EntryPrice { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal PnLPercent { get; set; }
    public decimal PnLAbsolute { get; set; }
    public int Volume { get; set; } = 1;
    public decimal Multiplier { get; set; } = 1;
    public decimal EntryCost { get; set; }
    /// <summary>
    /// This default applies only to rows built directly, since both factories overwrite MarginRate
    /// from their source.
    /// </summary>
    public decimal MarginRate { get; set; } = 0.12m;
    public string CapitalDirection { get; set; } = "BUY";
    public DateTime EntryTime { get; set; } = DateTime.Now;

    public bool IsTakeProfitTriggered { get; set; }
    public bool IsStopLossTriggered { get; set; }
    public string StopTriggerReason { get; set; } = "";

    /// <summary>
    /// Exactly one of TradingPosition and SavedStrategy is set by the factories, which tells the
    /// caller which source object backs the row.
    /// </summary>
    public TradingPosition? TradingPosition { get; set; }
    public SavedStrategy? SavedStrategy { get; set; }

    public static PortfolioPosition FromTradingPosition(TradingPosition pos) => new()
    {
        AssetType = AssetType.Futures,
        Id = pos.Id, ProductId = pos.ProductId, ProductName = pos.ProductName,
        Symbol = pos.Symbol, StrategyName = pos.StrategyName, Direction = pos.Direction,
        EntryPrice = pos.EntryPrice, CurrentPrice = pos.CurrentPrice,
        PnLPercent = pos.PnLPercent, PnLAbsolute = pos.PnLAbsolute,
        Volume = pos.Volume, Multiplier = pos.Multiplier, EntryCost = pos.EntryCost,
        MarginRate = pos.MarginRate, CapitalDirection = pos.CapitalDirection,
        EntryTime = pos.EntryTime,
        IsTakeProfitTriggered = pos.IsTakeProfitTriggered,
        IsStopLossTriggered = pos.IsStopLossTriggered,
        StopTriggerReason = pos.StopTriggerReason,
        TradingPosition = pos
    };

    /// <summary>
    /// Symbol is filled from the strategy's Name, the same value as StrategyName, so option rows
    /// show the strategy name where futures rows show a contract symbol.
    /// </summary>
    public static PortfolioPosition FromSavedStrategy(SavedStrategy strategy) => new()
    {
        AssetType = AssetType.Option,
        Id = strategy.Id, ProductId = strategy.ProductId, ProductName = strategy.ProductName,
        Symbol = strategy.Name, StrategyName = strategy.Name, Direction = strategy.Direction,
        EntryPrice = strategy.EntryPrice, CurrentPrice = strategy.CurrentPrice,
        PnLPercent = strategy.PnLPercent, PnLAbsolute = strategy.PnLAbsolute,
        Volume = strategy.Volume, Multiplier = strategy.Multiplier, EntryCost = strategy.EntryCost,
        MarginRate = strategy.MarginRate, CapitalDirection = strategy.CapitalDirection,
        EntryTime = strategy.EntryTime,
        IsTakeProfitTriggered = strategy.IsTakeProfitTriggered,
        IsStopLossTriggered = strategy.IsStopLossTriggered,
        StopTriggerReason = strategy.StopTriggerReason,
        SavedStrategy = strategy
    };

    /// <summary>
    /// Uses the current price rather than the entry price, and Direction is not applied. Example:
    /// price 3500 × multiplier 10 × volume 2 = 70000.
    /// </summary>
    public decimal CurrentValue => CurrentPrice * Multiplier * Volume;
    public string AssetTypeText => AssetType switch
    {
        AssetType.Option => "期权",
        AssetType.Stock => "股票",
        _ => "期货"
    };
    /// <summary>
    /// The percent text and the absolute text take their signs separately from PnLPercent and
    /// PnLAbsolute, while PnLColor follows PnLAbsolute only.
    /// </summary>
    public string PnLText => PnLPercent >= 0 ? $"+{PnLPercent:F2}%" : $"{PnLPercent:F2}%";
    public string PnLAbsoluteText => PnLAbsolute >= 0 ? $"+{PnLAbsolute:N2}" : $"{PnLAbsolute:N2}";
    public string PnLColor => PnLAbsolute > 0 ? "#F44336" : PnLAbsolute < 0 ? "#4CAF50" : "#999";
    public string AlertText
    {
        get
        {
            // Take-profit takes precedence when both flags are set, and the stop-loss reason is
            // appended only when it is non-empty.
            if (IsTakeProfitTriggered) return "📈 止盈信号触发！";
            if (IsStopLossTriggered)
                return string.IsNullOrEmpty(StopTriggerReason) ? "📉 止损信号触发！" : $"📉 止损触发: {StopTriggerReason}";
            return "";
        }
    }
    public string AlertColor => IsTakeProfitTriggered ? "#4CAF50" : "#F44336";
}

/// <summary>
/// 产品卡片分组数据 — 按 ProductName 分组后用于 GroupBox 渲染
/// </summary>
public class ProductCardGroup
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>
    /// Falls back to ProductId when ProductName is null or empty; unlike the other models here, it
    /// does not go through ProductChineseName.
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(ProductName) ? ProductName : ProductId;
    public string ExchangeId { get; set; } = "";
    /// <summary>
    /// ContractCount reads this list's Count on each access, so adding or removing contracts is
    /// reflected immediately.
    /// </summary>
    public List<FuturesListRow> Contracts { get; set; } = new();
    /// <summary>该产品下的合约数</summary>
    public int ContractCount => Contracts.Count;
}

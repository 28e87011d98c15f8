using System;

namespace Futures.Core.Models;

/// <summary>
/// 夜盘境外行情 — 单个海外标的（如 NQ、GC）的最新数据
/// </summary>
public class OvernightOverseasItem
{
    /// <summary>产品代码</summary>
    public string ProductId { get; set; } = "";

    /// <summary>境外标的代码（如 NQ, GC, 6E）</summary>
    public string OverseasSymbol { get; set; } = "";

    /// <summary>国内交易所代码（如 NFE, SHFE）</summary>
    public string ExchangeId { get; set; } = "";

    /// <summary>显示名称</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>最新价（CNY 等效）</summary>
    public decimal? LastPrice { get; set; }

    /// <summary>昨收价（CNY 等效）</summary>
    public decimal? PrevClose { get; set; }

    /// <summary>行情时间</summary>
    public DateTime? QuoteTime { get; set; }

    /// <summary>是否有数据</summary>
    public bool HasData => LastPrice.HasValue && LastPrice.Value > 0 && PrevClose.HasValue && PrevClose.Value > 0;

    /// <summary>涨跌幅 %</summary>
    public decimal? ChangePct => HasData
        ? (LastPrice!.Value - PrevClose!.Value) / PrevClose.Value * 100
        : null;

    /// <summary>涨跌幅文本</summary>
    public string ChangePctText => ChangePct.HasValue
        ? (ChangePct.Value >= 0 ? "+" : "") + ChangePct.Value.ToString("F2") + "%"
        : "--";

    /// <summary>价格展示文本</summary>
    public string PriceText => LastPrice.HasValue ? LastPrice.Value.ToString("N4") : "--";

    /// <summary>涨跌趋势图标</summary>
    public string TrendIcon => ChangePct.HasValue
        ? (ChangePct.Value >= 0 ? "▲" : "▼")
        : "—";

    /// <summary>涨跌颜色（红涨绿跌）</summary>
    public string ChangeColor => ChangePct.HasValue
        ? (ChangePct.Value >= 0 ? "#F44336" : "#4CAF50")
        : "#9E9E9E";

    /// <summary>行情时间文本</summary>
    public string QuoteTimeText => QuoteTime.HasValue ? QuoteTime.Value.ToString("MM-dd HH:mm") : "";
}

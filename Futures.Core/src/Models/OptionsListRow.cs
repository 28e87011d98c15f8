namespace Futures.Core.Models;

/// <summary>
/// 期权列表行（合约 + 最新行情/Greeks）
/// </summary>
public class OptionsListRow
{
    public string Symbol { get; set; } = "";
    public string UnderlyingSymbol { get; set; } = "";
    public string? ProductId { get; set; }
    public string? ExchangeId { get; set; }
    /// <summary>'C' / 'P'</summary>
    public char OptionType { get; set; }
    public decimal StrikePrice { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal? LastPrice { get; set; }
    public decimal? BidPrice1 { get; set; }
    public decimal? AskPrice1 { get; set; }
    public long Volume { get; set; }
    public long OpenInterest { get; set; }
    /// <summary>日间持仓变动 = 当日持仓 − 上一交易日持仓</summary>
    public long DailyOiChange { get; set; }
    public decimal? ImpliedVolatility { get; set; }
    public decimal? GreeksDelta { get; set; }
    /// <summary>较昨日涨跌额</summary>
    public decimal? ChangeAmount { get; set; }
    /// <summary>较昨日涨跌幅（%）</summary>
    public decimal? ChangePercent { get; set; }
}

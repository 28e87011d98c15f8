/*
 * One ranking row for a trading date and instrument: rank, member short name, volume and its
 * change, plus a data type code and whether the instrument is a future.
 */
namespace Futures.Core.Models;

/// <summary>
/// 中金所排名/持仓/成交量/持仓变动数据
/// </summary>
public class CffexRankingEntry
{
    public long Id { get; set; }

    public DateOnly TradingDate { get; set; }

    /// <summary>
    /// Defaults to "CFFEX", so rows created without setting it carry that exchange.
    /// </summary>
    public string ExchangeId { get; set; } = "CFFEX";

    public string ProductId { get; set; } = "";

    public string InstrumentId { get; set; } = "";

    public int DataTypeId { get; set; }

    public int RankNo { get; set; }

    public string ShortName { get; set; } = "";

    public long Volume { get; set; }

    public long VarVolume { get; set; }

    /// <summary>
    /// Nullable, so a row may have no party identifier.
    /// </summary>
    public string? PartyId { get; set; }

    public bool IsFutures { get; set; }

    public DateTime CreatedAt { get; set; }
}

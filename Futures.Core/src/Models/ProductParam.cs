/*
 * ProductParam holds product-wide multiplier, tick, margin and fee settings with defaults.
 * ContractParam carries the same settings as nullable values plus an effective date range and a
 * source that defaults to "manual".
 */
namespace Futures.Core.Models;

public class ProductParam
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Exchange { get; set; } = "";
    public int Multiplier { get; set; } = 1;
    public decimal TickSize { get; set; } = 1m;
    public decimal MarginRate { get; set; } = 0.12m;
    /// <summary>
    /// Defaults to "rate"; FeeRate, FeeFixed and FeeMin all start at zero.
    /// </summary>
    public string FeeType { get; set; } = "rate";
    public decimal FeeRate { get; set; }
    public decimal FeeFixed { get; set; }
    public decimal FeeMin { get; set; }
}

public class ContractParam
{
    public string ContractId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ContractName { get; set; } = "";
    public int? Multiplier { get; set; }
    public decimal? MarginRate { get; set; }
    public string? FeeType { get; set; }
    public decimal? FeeRate { get; set; }
    public decimal? FeeFixed { get; set; }
    public decimal? FeeMin { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public string Source { get; set; } = "manual";
}

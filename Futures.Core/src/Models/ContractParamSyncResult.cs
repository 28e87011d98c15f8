/*
 * Totals of a contract parameter sync for one trade date, plus a per-exchange breakdown; callers
 * set the counters and nothing here cross-checks them.
 */
namespace Futures.Core.Models;

/// <summary>
/// 合约参数同步结果
/// </summary>
public class ContractParamSyncResult
{
    public DateOnly TradeDate { get; set; }
    public int TotalRows { get; set; }
    /// <summary>
    /// Nothing in this file makes Saved equal the sum of the per-exchange Saved values.
    /// </summary>
    public int Saved { get; set; }
    /// <summary>因已有手工维护参数而跳过的行数</summary>
    public int SkippedManual { get; set; }
    public int SkippedInvalid { get; set; }
    public List<ContractParamSyncExchangeResult> Exchanges { get; set; } = new();
}

/// <summary>
/// 单个交易所的同步统计
/// </summary>
public class ContractParamSyncExchangeResult
{
    public string ExchangeId { get; set; } = "";
    public int Saved { get; set; }
    /// <summary>当日有合约但无费率/保证金数据的行数</summary>
    public int NoData { get; set; }
}

/*
 * Converts Tushare rows and codes into ContractParam values and runs the contract-parameter sync.
 * SyncFromTushareAsync hands the whole sync to the injected IDataSyncService and turns a failed
 * result into an exception. The static helpers do no I/O: BuildContractParam reads raw row values
 * through ParseDecimal, picks a fee mode, merges long and short margin and scales the result with
 * NormalizeMarginRate.
 */
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 从 Tushare 同步合约参数（手续费/保证金），供仿真引擎 MarginCalculationMode.ExchangeFull 使用。
///
/// 数据源说明：
/// - fut_basic：基础信息（合约乘数、品种代码等）
/// - fut_margin：保证金信息（需要5000积分权限）
/// </summary>
public class ContractParamSyncService : IContractParamSyncService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("ContractParamSync");

    private static readonly string[] Exchanges = ["SHFE", "DCE", "CZCE", "CFFEX", "INE", "GFEX"];

    private readonly IDataSyncService _dataSync;

    public ContractParamSyncService(IDataSyncService dataSync)
    {
        _dataSync = dataSync;
    }

    /// <summary>
    /// 从本地数据库同步合约参数到 contract_params 表。
    /// 数据来源于 Tushare fut_basic 表（同步时填充 fee_type, fee_rate, fee_fixed, long_margin_rate, short_margin_rate）。
    /// </summary>
    public async Task<ContractParamSyncResult> SyncFromTushareAsync(DateOnly tradeDate)
    {
        var result = new ContractParamSyncResult { TradeDate = tradeDate };

        var syncResult = await _dataSync.SyncContractParamsAsync(tradeDate);
        // The reported row count fills both TotalRows and Saved; on failure the message is logged
        // and rethrown as InvalidOperationException, so callers get no result for a failed sync.
        result.TotalRows = syncResult.Rows;
        result.Saved = syncResult.Rows;

        if (!syncResult.Success)
        {
            _logger.LogError("合约参数同步失败: {Msg}", syncResult.Message);
            throw new InvalidOperationException(syncResult.Message);
        }

        return result;
    }

    /// <summary>
    /// 将 Tushare ts_code（如 RM001.ZCE）转为 tqsdk 合约代码（如 CZCE.RM001）
    /// 如果无法转换返回空字符串
    /// </summary>
    public static string TsCodeToTqContract(string tsCode)
    {
        if (string.IsNullOrWhiteSpace(tsCode)) return "";

        // 格式: RM001.ZCE 或 RM001.CZCE
        var m = System.Text.RegularExpressions.Regex.Match(
            tsCode.Trim(),
            @"^([A-Za-z]+)(\d+)([A-Za-z]*)(\.[A-Za-z]+)?$");
        // Input that is not letters, digits, optional letters and an optional dotted suffix yields
        // an empty string instead of throwing.
        if (!m.Success) return "";

        var productId = m.Groups[1].Value;
        var period = m.Groups[2].Value;
        // Group 3 (trailing letters) is ignored, and group 4 keeps its dot to match the dotted
        // keys of SuffixToExchange: "RM001.ZCE" gives RM, 001 and ".ZCE", which resolves to CZCE.
        var suffix = m.Groups[4].Value;

        var exchange = suffix.Length > 0 && SuffixToExchange.TryGetValue(suffix, out var ex) ? ex : "";
        if (string.IsNullOrEmpty(exchange)) return "";

        return ContractMonthHelper.BuildTqContractCode(exchange, productId, period);
    }

    public static ContractParam? BuildContractParam(
        string contractId,
        Dictionary<string, object?> row,
        DateOnly tradeDate)
    {
        var productId = ContractParamService.ExtractProductId(contractId);
        if (string.IsNullOrEmpty(productId)) return null;

        var feeRate = ParseDecimal(row, "trading_fee_rate") ?? 0m; // 0.1 => 万分之一
        var feeFixed = ParseDecimal(row, "trading_fee") ?? 0m;

        string? feeType = null;
        decimal? feeRateVal = null;
        decimal? feeFixedVal = null;

        // A rate takes precedence over a fixed fee, so only one of FeeRate and FeeFixed is ever
        // set. The rate is divided by 1000, so a source value of 0.1 becomes 0.0001.
        if (feeRate > 0)
        {
            feeType = "rate";
            feeRateVal = feeRate / 1000m;
        }
        else if (feeFixed > 0)
        {
            feeType = "fixed";
            feeFixedVal = feeFixed;
        }

        var longMargin = ParseDecimal(row, "long_margin_rate");
        var shortMargin = ParseDecimal(row, "short_margin_rate");
        decimal? marginRate = null;
        // With both sides present the larger one is kept (long 0.08 and short 0.10 give 0.10);
        // otherwise whichever side exists.
        if (longMargin.HasValue && shortMargin.HasValue)
            marginRate = Math.Max(longMargin.Value, shortMargin.Value);
        else
            marginRate = longMargin ?? shortMargin;

        marginRate = NormalizeMarginRate(marginRate);

        // Rows with neither a fee nor a positive margin return null rather than an empty parameter
        // record.
        if (feeType == null && (marginRate is null or <= 0))
            return null;

        return new ContractParam
        {
            ContractId = contractId,
            ProductId = productId,
            ContractName = row.GetValueOrDefault("ts_code")?.ToString() ?? contractId,
            Multiplier = null,
            MarginRate = marginRate is > 0 ? marginRate : null,
            FeeType = feeType,
            FeeRate = feeRateVal,
            FeeFixed = feeFixedVal,
            FeeMin = null,
            EffectiveFrom = tradeDate.ToDateTime(TimeOnly.MinValue),
            EffectiveTo = null,
            Source = "exchange",
        };
    }

    // ─────────────────────────── 辅助 ───────────────────────────

    private static readonly Dictionary<string, string> SuffixToExchange = new(StringComparer.OrdinalIgnoreCase)
    {
        [".SHF"] = "SHFE",
        [".DCE"] = "DCE",
        [".ZCE"] = "CZCE",
        [".CZCE"] = "CZCE",
        [".CFX"] = "CFFEX",
        [".CFFEX"] = "CFFEX",
        [".INE"] = "INE",
        [".GFE"] = "GFEX",
        [".GFEX"] = "GFEX",
    };

    /// <summary>
    /// Tushare 的 long_margin_rate / short_margin_rate 与 IContractParam.MarginRate 统一为比率（0,1]。
    /// 若数据源给出百分数（如 5、10、12），除以 100。
    /// </summary>
    public static decimal? NormalizeMarginRate(decimal? marginRate)
    {
        // Null and non-positive values pass through unchanged. Values of 1 or more are read as
        // percentages: 12 becomes 0.12 and 1 becomes 0.01. Values between 0 and 1 are returned as
        // they are.
        if (marginRate == null || marginRate <= 0)
            return marginRate;
        if (marginRate >= 1m)
            return marginRate / 100m;
        return marginRate;
    }

    private static decimal? ParseDecimal(Dictionary<string, object?> row, string key)
    {
        // Missing keys and unhandled runtime types such as float give null; strings go through
        // decimal.TryParse with the current culture.
        var val = row.GetValueOrDefault(key);
        if (val is null) return null;
        if (val is decimal d) return d;
        if (val is double db) return (decimal)db;
        if (val is long lv) return (decimal)lv;
        if (val is int iv) return (decimal)iv;
        if (val is string s && decimal.TryParse(s, out var parsed)) return parsed;
        return null;
    }
}

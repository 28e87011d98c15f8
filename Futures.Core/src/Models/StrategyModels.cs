/*
 * Holds plain data models for an options and stock trading tool. They cover per-leg Greek PnL rows
 * with display strings, stock and index daily bars, financial ratios, watch items, price alerts
 * and their trigger messages, descriptive statistics, order and close results, auto-execution
 * plans and structured stop rules. Most types only hold values that other code sets; the logic
 * here is in computed display properties and in StopRule.ParseFromLegacy. That parser maps a
 * free-text stop or take-profit string to a StopRule by testing a fixed sequence of patterns, so
 * the order of those checks decides which rule a string gets.
 */
using System.Text.RegularExpressions;

namespace Futures.Core.Models;

/// <summary>
/// One point on a payoff curve: the profit or loss at a given underlying price, plus that price's
/// change as a percentage.
/// </summary>
public class StrategyPnLPoint
{
    public double UnderlyingPrice { get; set; }
    public double PnL { get; set; }
    public double ChangePercent { get; set; }
}

/// <summary>
/// One leg's total PnL broken down by Greek, with an exposure value, an attributed PnL and
/// ready-formatted display strings for each Greek.
/// </summary>
public class StrategyLegPnLRow
{
    public string LegName { get; set; } = "";
    public string Symbol { get; set; } = "";
    public char OptionType { get; set; }
    public string Direction { get; set; } = "BUY";  // BUY / SELL / COVERED
    public int Quantity { get; set; }
    public double EntryPrice { get; set; }
    public double CurrentPrice { get; set; }

    // 总盈亏
    public double TotalPnL { get; set; }
    /// <summary>
    /// Zero and positive values get an explicit plus sign, so zero shows as "+0". F0 rounds to
    /// whole units, so 1234.6 shows as "+1235" and -12.3 shows as "-12", with the minus sign coming
    /// from the formatter.
    /// </summary>
    public string TotalPnLDisplay => TotalPnL >= 0 ? $"+{TotalPnL:F0}" : $"{TotalPnL:F0}";
    /// <summary>
    /// Zero and gains take "#F44336" and losses take "#4CAF50". Every *Color property in this class
    /// uses this same pair and the same &gt;= 0 split.
    /// </summary>
    public string TotalPnLColor => TotalPnL >= 0 ? "#F44336" : "#4CAF50";

    // Delta 暴露（乘数后的敞口，元/1% 标的价格变化）
    public double DeltaExposure { get; set; }
    public double DeltaPnL { get; set; }
    /// <summary>
    /// Exposures are shown with two decimals and no forced sign, unlike the PnL strings.
    /// </summary>
    public string DeltaExposureDisplay => $"{DeltaExposure:F2}";
    public string DeltaPnLDisplay => DeltaPnL >= 0 ? $"+{DeltaPnL:F0}" : $"{DeltaPnL:F0}";
    public string DeltaPnLColor => DeltaPnL >= 0 ? "#F44336" : "#4CAF50";

    // Gamma 暴露（乘数后的敞口，元/1点收益等效差）
    public double GammaExposure { get; set; }
    public double GammaPnL { get; set; }
    /// <summary>
    /// Gamma uses four decimals where the other exposures use F2, so 0.00123 shows as "0.0012"
    /// rather than "0.00".
    /// </summary>
    public string GammaExposureDisplay => $"{GammaExposure:F4}";
    public string GammaPnLDisplay => GammaPnL >= 0 ? $"+{GammaPnL:F0}" : $"{GammaPnL:F0}";
    public string GammaPnLColor => GammaPnL >= 0 ? "#F44336" : "#4CAF50";

    // Theta 暴露（乘数后，元/天）
    public double ThetaExposure { get; set; }
    public double ThetaPnL { get; set; }
    public string ThetaExposureDisplay => $"{ThetaExposure:F2}";
    public string ThetaPnLDisplay => ThetaPnL >= 0 ? $"+{ThetaPnL:F0}" : $"{ThetaPnL:F0}";
    public string ThetaPnLColor => ThetaPnL >= 0 ? "#F44336" : "#4CAF50";

    // Vega 暴露（乘数后，元/1%隐波变化）
    public double VegaExposure { get; set; }
    public double VegaPnL { get; set; }
    public string VegaExposureDisplay => $"{VegaExposure:F2}";
    public string VegaPnLDisplay => VegaPnL >= 0 ? $"+{VegaPnL:F0}" : $"{VegaPnL:F0}";
    public string VegaPnLColor => VegaPnL >= 0 ? "#F44336" : "#4CAF50";

    // Rho 暴露（乘数后，元/1%无风险利率）
    public double RhoExposure { get; set; }
    public double RhoPnL { get; set; }
    public string RhoExposureDisplay => $"{RhoExposure:F2}";
    public string RhoPnLDisplay => RhoPnL >= 0 ? $"+{RhoPnL:F0}" : $"{RhoPnL:F0}";
    public string RhoPnLColor => RhoPnL >= 0 ? "#F44336" : "#4CAF50";

    // 实际 PnL = Greeks_pnl × 价格变动（不除 100，用于验证）
    public double ActualDeltaPnL { get; set; }
    public string ActualDeltaPnLDisplay => ActualDeltaPnL >= 0 ? $"+{ActualDeltaPnL:F0}" : $"{ActualDeltaPnL:F0}";
    public string ActualDeltaPnLColor => ActualDeltaPnL >= 0 ? "#F44336" : "#4CAF50";

    /// <summary>
    /// The gamma actual value keeps a color property like delta; the theta, vega and rho actual
    /// values below have display strings only.
    /// </summary>
    public double ActualGammaPnL { get; set; }
    public string ActualGammaPnLDisplay => ActualGammaPnL >= 0 ? $"+{ActualGammaPnL:F0}" : $"{ActualGammaPnL:F0}";
    public string ActualGammaPnLColor => ActualGammaPnL >= 0 ? "#F44336" : "#4CAF50";

    public double ActualThetaPnL { get; set; }
    public string ActualThetaPnLDisplay => ActualThetaPnL >= 0 ? $"+{ActualThetaPnL:F0}" : $"{ActualThetaPnL:F0}";

    public double ActualVegaPnL { get; set; }
    public string ActualVegaPnLDisplay => ActualVegaPnL >= 0 ? $"+{ActualVegaPnL:F0}" : $"{ActualVegaPnL:F0}";

    public double ActualRhoPnL { get; set; }
    public string ActualRhoPnLDisplay => ActualRhoPnL >= 0 ? $"+{ActualRhoPnL:F0}" : $"{ActualRhoPnL:F0}";
}

/// <summary>
/// 股票每日K线数据
/// </summary>
public class StockDailyRecord
{
    public string TsCode { get; set; } = "";
    public string TradeDate { get; set; } = "";
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal PreClose { get; set; }
    public decimal Change { get; set; }
    public decimal PctChg { get; set; }
    public decimal Vol { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// These nullable fields may be left null, while the non-nullable price and volume fields
    /// default to 0 when unset.
    /// </summary>
    public decimal? Vwap { get; set; }
    public decimal? TurnoverRate { get; set; }
    public decimal? TurnoverRateF { get; set; }
    public decimal? TotalMv { get; set; }
    public decimal? CircMv { get; set; }
    public decimal? PeTtm { get; set; }
    public decimal? Pb { get; set; }
    public decimal? DividendYield { get; set; }
    public decimal? VolumeRatio { get; set; }
}

/// <summary>
/// 股票财务数据
/// </summary>
public class StockFinancial
{
    public string TsCode { get; set; } = "";
    public string EndDate { get; set; } = "";
    public string AnnDate { get; set; } = "";
    /// <summary>
    /// Every ratio is nullable, so a report can carry some metrics and leave the others null.
    /// </summary>
    public decimal? Eps { get; set; }
    public decimal? Bps { get; set; }
    public decimal? Roe { get; set; }
    public decimal? GrossMargin { get; set; }
    public decimal? NetProfitMargin { get; set; }
    public decimal? RevenueYoy { get; set; }
    public decimal? ProfitYoy { get; set; }
    public decimal? DebtToAssets { get; set; }
    public decimal? EpsDiluted { get; set; }
    public decimal? Roa { get; set; }
    public decimal? EbitMargin { get; set; }
    public decimal? EbitdaMargin { get; set; }
    public decimal? AssetTurnover { get; set; }
    public decimal? InventoryTurnover { get; set; }
    public decimal? CurrentRatio { get; set; }
    public decimal? QuickRatio { get; set; }
    public decimal? CashRatio { get; set; }
    public decimal? OcfToRevenue { get; set; }
    public decimal? DebtToEquity { get; set; }
    public decimal? CfRatio { get; set; }
}

/// <summary>
/// 指数每日行情数据
/// </summary>
public class StockIndexRecord
{
    public string TsCode { get; set; } = "";
    public string TradeDate { get; set; } = "";
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal PreClose { get; set; }
    public decimal Change { get; set; }
    public decimal PctChg { get; set; }
    public decimal Vol { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// 个股关注项
/// </summary>
public class StockWatchItem
{
    public string TsCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to the local clock time at the moment the object is constructed.
    /// </summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;
}

/// <summary>
/// 股票价格提醒
/// </summary>
public class StockPriceAlert
{
    public long Id { get; set; }
    public string TsCode { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal ThresholdPrice { get; set; }
    /// <summary>
    /// Only the exact lowercase string "above" counts as an upward break; any other value,
    /// including "Above", is treated as a downward break by DirectionText.
    /// </summary>
    public string Direction { get; set; } = "above";
    public bool IsEnabled { get; set; } = true;
    public DateTime CreateTime { get; set; } = DateTime.Now;
    public DateTime? LastTriggerTime { get; set; }
    public decimal? LastTriggerPrice { get; set; }

    public string DirectionText => Direction == "above" ? "上破" : "下破";

    public string ThresholdText => ThresholdPrice.ToString("F2");

    /// <summary>
    /// Shows month-day and hour-minute of the last trigger and the price with two decimals. If
    /// LastTriggerPrice is null while the time is set, nothing is printed after "@ ".
    /// </summary>
    public string LastTriggerText =>
        LastTriggerTime.HasValue
            ? $"{LastTriggerTime.Value:MM-dd HH:mm} @ {LastTriggerPrice:N2}"
            : "未触发";
}

/// <summary>
/// 股票价格提醒触发事件
/// </summary>
public class StockPriceAlertTrigger
{
    public long AlertId { get; set; }
    public string TsCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Direction { get; set; } = "above";
    public decimal ThresholdPrice { get; set; }
    public decimal CurrentPrice { get; set; }
    public DateTime TriggerTime { get; set; } = DateTime.Now;

    /// <summary>
    /// Builds the notification text from name, code, direction, threshold and current price. The
    /// direction test matches DirectionText in StockPriceAlert, so both read "above" the same way.
    /// </summary>
    public string Message =>
        $"{Name}({TsCode}) {(Direction == "above" ? "上破" : "下破")} {ThresholdPrice:F2}，当前 {CurrentPrice:F2}";
}

/// <summary>
/// 股票基本信息
/// </summary>
public class StockInfo
{
    public string TsCode { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public string Area { get; set; } = "";
    public string Industry { get; set; } = "";
    public string Market { get; set; } = "";
    public string Exchange { get; set; } = "";
    /// <summary>
    /// New records default to listed status "L" and suspend flag "N" until other values are
    /// assigned.
    /// </summary>
    public string ListStatus { get; set; } = "L";
    public string ListDate { get; set; } = "";
    public string DelistDate { get; set; } = "";
    public string IsHs { get; set; } = "";
    public string SuspendFlag { get; set; } = "N";
    public string LastSuspendDate { get; set; } = "";
    public string LastResumeDate { get; set; } = "";
}

/// <summary>
/// 产品级描述统计
/// </summary>
public class ProductStatisticalSummary
{
    public string ProductId { get; set; } = "";
    public int SampleSize { get; set; }
    public double Mean { get; set; }
    public double StdDev { get; set; }
    public double Skewness { get; set; }
    public double Kurtosis { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Q1 { get; set; }
    public double Median { get; set; }
    public double Q3 { get; set; }
    /// <summary>
    /// Derived on every read from the two quartiles. For Q1 = 2 and Q3 = 7 it returns 5, and it
    /// stays in sync when either quartile changes.
    /// </summary>
    public double Iqr => Q3 - Q1;
}

/// <summary>
/// 开仓成交回报（OMS 认可的真实成交）
/// </summary>
public class StrategyOrderResult
{
    public int StrategyId { get; set; }
    /// <summary>
    /// Success starts as true, so a result counts as accepted unless the code that builds it sets
    /// it to false and fills RejectReason.
    /// </summary>
    public bool Success { get; set; } = true;
    public decimal TotalFundRequired { get; set; }
    public string RejectReason { get; set; } = "";
    public List<BrokerOrder> Orders { get; set; } = new();
}

/// <summary>
/// 平仓结算回报（OMS 结算后的真实盈亏）
/// </summary>
public class StrategyCloseResult
{
    public int StrategyId { get; set; }
    public decimal RealizedPnL { get; set; }
    public decimal ReleasedFund { get; set; }
    public string StrategyName { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>
/// 自动交易执行计划
/// </summary>
public class StrategyExecutionPlan
{
    public string EntryDescription { get; set; } = "";   // 开仓条件描述，如 "PCR ≥ 1.2"
    public string MonetizedGreek { get; set; } = "";    // 变现的Greek：DELTA/GAMMA/THETA/VEGA/RHO
    public string ExitCondition { get; set; } = "";      // 平仓条件描述，如 "Delta 回归中性"
    public string TakeProfitRule { get; set; } = "";     // 止盈规则
    public string StopLossRule { get; set; } = "";       // 止损规则

    // 类型化策略规则（自动执行入口）。RuleType = take_profit / stop_loss / profit_protect；空串 = 未启用
    public TypedRuleSpec TakeProfitSpec { get; set; } = new();
    public TypedRuleSpec StopLossSpec { get; set; } = new();
    /// <summary>
    /// True when either typed spec reports IsActive; the free-text rule strings above do not affect
    /// it.
    /// </summary>
    public bool HasTypedStopRule => TakeProfitSpec.IsActive || StopLossSpec.IsActive;

    // 行权价（各腿）
    public string StrikeLeg1 { get; set; } = "";
    public string StrikeLeg2 { get; set; } = "";
    public string StrikeLeg3 { get; set; } = "";
    public string StrikeLeg4 { get; set; } = "";

    // 具体合约代码（各腿）
    public string Leg1Symbol { get; set; } = "";
    public string Leg2Symbol { get; set; } = "";
    public string Leg3Symbol { get; set; } = "";
    public string Leg4Symbol { get; set; } = "";

    // 各腿行权价汇总（多行字符串，供 UI 展示）
    public string EntrySummary
    {
        // Returns EntryDescription alone when no strike is set. Otherwise it returns the
        // description followed by one line per non-empty strike, each with its symbol in brackets
        // if there is one.
        get
        {
            // 行权价 + 合约代码条件描述
            var strikes = new[] { StrikeLeg1, StrikeLeg2, StrikeLeg3, StrikeLeg4 }
                .Where(l => !string.IsNullOrEmpty(l)).ToList();
            // Strikes and symbols are filtered separately and then matched by position in the
            // filtered lists, not by leg number. If Leg1Symbol is empty and Leg2Symbol is set, the
            // first listed strike gets Leg2Symbol.
            var symbols = new[] { Leg1Symbol, Leg2Symbol, Leg3Symbol, Leg4Symbol }
                .Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (strikes.Count == 0)
                return EntryDescription;

            var strikeOnly = new List<string> { EntryDescription };
            for (int i = 0; i < strikes.Count; i++)
            {
                var line = $"  · {strikes[i]}";
                // The output has as many strike lines as there are strikes. Extra symbols beyond
                // that count are dropped, and strikes without a matching symbol get no bracket.
                // For example, description "PCR ≥ 1.2", strikes "A" and "B" and one symbol "S"
                // give three lines: the description, "  · A  [S]" and "  · B".
                if (i < symbols.Count && !string.IsNullOrEmpty(symbols[i]))
                    line += $"  [{symbols[i]}]";
                strikeOnly.Add(line);
            }
            // Lines are joined with "\n" only, with no trailing newline.
            return string.Join("\n", strikeOnly);
        }
    }

    // ── 建议开仓统计 ──

    // 建议手数（按资金比例×策略固定资金÷预估成本）
    public int SuggestedVolume { get; set; }
    // 每手预估成本（元）
    public decimal EstimatedCost { get; set; }
    // 建议仓位比例
    public decimal PositionRatio { get; set; } = 0.02m;
    // 账户基准资金
    public decimal AccountEquity { get; set; } = 1_000_000m;
    // 手数计算依据描述
    public string SizingNote { get; set; } = "";

    /// <summary>
    /// Sizing counts as present only when the suggested volume is positive, so 0 and negative
    /// values hide it.
    /// </summary>
    public bool HasSizing => SuggestedVolume > 0;
}

/// <summary>
/// 单腿止损止盈结构化规则
/// </summary>
public class StopRule
{
    /// <summary>规则类型: stop_loss / take_profit / trailing_stop / none</summary>
    public string RuleType { get; set; } = "";

    /// <summary>条件类型: pnl_percent / fixed_price / delta / trailing_pnl_percent</summary>
    public string ConditionType { get; set; } = "pnl_percent";

    /// <summary>比较运算符: lt / lte / gt / gte / eq</summary>
    public string Operator { get; set; } = "gte";

    /// <summary>阈值数值（百分比型写 5 表示 5%，Delta 型写 0.15）</summary>
    public decimal Threshold { get; set; }

    /// <summary>Trailing 止盈激活阈值（%），反序列化时存储</summary>
    public decimal? TrailingActivation { get; set; }

    /// <summary>Trailing 止盈回撤阈值（%），反序列化时存储</summary>
    public decimal? TrailingDistance { get; set; }

    /// <summary>规则适用范围: position（仅持仓）/ entry（仅入场）/ both（双方均参考）</summary>
    public string ApplyTo { get; set; } = "position";

    /// <summary>人类可读描述（如 "层0: 10% 止盈"）</summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Captures a signed decimal percentage inside ASCII parentheses, such as "(-8.2%)" → "-8.2".
    /// Only the first match in the string is used.
    /// </summary>
    private static readonly Regex PctInParenRegex =
        new(@"\(([+-]?\d+\.?\d*)%\)", RegexOptions.Compiled);

    /// <summary>
    /// 从旧版字符串止损规则解析为结构化规则
    /// </summary>
    public static StopRule ParseFromLegacy(string legacyRule)
    {
        // Null or empty input returns ConditionType "none" with RuleType left at "".
        // Whitespace-only text is not empty here and falls through to the final default.
        if (string.IsNullOrEmpty(legacyRule))
            return new StopRule { ConditionType = "none", Description = "" };

        // The "trailing:" prefix is matched case-insensitively, and its body is a comma-separated
        // list of key=value parts.
        if (legacyRule.StartsWith("trailing:", StringComparison.OrdinalIgnoreCase))
        {
            // 解析 trailing:激活=X%,回撤=Y%
            decimal? activation = null;
            decimal? distance = null;
            // Parts that are unknown or fail to parse are skipped. For "trailing:激活=3%,回撤=1.5%",
            // activation is 3 and distance is 1.5, with the % stripped before parsing.
            foreach (var part in legacyRule["trailing:".Length..].Split(','))
            {
                var p = part.Trim();
                if (p.StartsWith("激活=", StringComparison.OrdinalIgnoreCase) &&
                    decimal.TryParse(p["激活=".Length..].TrimEnd('%'), out var act))
                    activation = act;
                else if (p.StartsWith("回撤=", StringComparison.OrdinalIgnoreCase) &&
                         decimal.TryParse(p["回撤=".Length..].TrimEnd('%'), out var dist))
                    distance = dist;
            }
            // A missing part falls back to activation 2 and distance 1, so "trailing:" alone
            // yields 2% and 1%.
            return new StopRule
            {
                RuleType = "take_profit",
                ConditionType = "trailing_pnl_percent",
                TrailingActivation = activation ?? 2m,
                TrailingDistance = distance ?? 1m,
                Description = legacyRule
            };
        }

        // 尝试提取百分比数字（如 "根别止损(-8.2%)" → -8.2）
        var pctMatch = PctInParenRegex.Match(legacyRule);
        decimal? extractedPct = null;
        // The extracted percentage is used only by the 止损/止盈 fallbacks below; the fixed mappings
        // ignore it.
        if (pctMatch.Success && decimal.TryParse(pctMatch.Groups[1].Value, out var pct))
            extractedPct = pct;

        // 已知的止损规则映射
        if (legacyRule.Contains("30%"))
            return new StopRule { RuleType = "stop_loss", ConditionType = "pnl_percent", Operator = "lte", Threshold = -30, Description = legacyRule };
        // "Delta" is matched case-sensitively, and a string holding both "0.15" and "0.7" takes
        // this stop-loss branch because it is tested first.
        if (legacyRule.Contains("Delta") && legacyRule.Contains("0.15"))
            return new StopRule { RuleType = "stop_loss", ConditionType = "delta", Operator = "lt", Threshold = 0.15m, Description = legacyRule };
        if (legacyRule.Contains("Delta") && legacyRule.Contains("0.7"))
            return new StopRule { RuleType = "take_profit", ConditionType = "delta", Operator = "gte", Threshold = 0.7m, Description = legacyRule };
        if (legacyRule.Contains("70%"))
            return new StopRule { RuleType = "take_profit", ConditionType = "pnl_percent", Operator = "gte", Threshold = 70, Description = legacyRule };
        if (legacyRule.Contains("第一目标") && legacyRule.Contains("第二目标"))
        {
            // 提取第二目标的数字
            var tgt2 = Regex.Match(legacyRule, @"第二目标\s+([\d.]+)");
            // Uses the first number after "第二目标" and whitespace as a fixed price. If no number
            // follows, the text falls through, and the "目标" test below turns it into a percent
            // take-profit.
            if (tgt2.Success && decimal.TryParse(tgt2.Groups[1].Value, out var t2val))
                return new StopRule { RuleType = "take_profit", ConditionType = "fixed_price", Operator = "gte", Threshold = t2val, Description = legacyRule };
        }

        // 兜底：尝试用提取的百分比数字 ± 方向判断
        if (legacyRule.Contains("止损"))
        {
            // The sign is forced negative, so "止损(8%)" and "止损(-8%)" both give a threshold of -8.
            // Without a percentage in parentheses the threshold is -5.
            if (extractedPct.HasValue)
            {
                // 止损总是负百分比（亏损方向）
                decimal threshold = extractedPct > 0 ? -extractedPct.Value : extractedPct.Value;
                return new StopRule { RuleType = "stop_loss", ConditionType = "pnl_percent", Operator = "lte", Threshold = threshold, Description = legacyRule };
            }
            return new StopRule { RuleType = "stop_loss", ConditionType = "pnl_percent", Operator = "lte", Threshold = -5, Description = legacyRule };
        }
        // A take-profit uses the extracted percentage only if it is positive; "止盈(-3%)" or no
        // percentage falls back to 5.
        if (legacyRule.Contains("止盈") || legacyRule.Contains("目标"))
        {
            // 止盈总是正百分比（盈利方向）
            if (extractedPct.HasValue && extractedPct > 0)
                return new StopRule { RuleType = "take_profit", ConditionType = "pnl_percent", Operator = "gte", Threshold = extractedPct.Value, Description = legacyRule };
            return new StopRule { RuleType = "take_profit", ConditionType = "pnl_percent", Operator = "gte", Threshold = 5, Description = legacyRule };
        }

        // Text that matches nothing above becomes a -30% stop loss.
        return new StopRule { RuleType = "stop_loss", ConditionType = "pnl_percent", Operator = "lte", Threshold = -30, Description = legacyRule };
    }
}

/// <summary>
/// 止损规则评估结果
/// </summary>
public class StopRuleEvaluation
{
    /// <summary>
    /// Holds the outcome of checking one rule: whether it fired, the value compared, the threshold
    /// used and a reason string.
    /// </summary>
    public bool IsTriggered { get; set; }
    public decimal CurrentValue { get; set; }
    public decimal Threshold { get; set; }
    public string Reason { get; set; } = "";
}

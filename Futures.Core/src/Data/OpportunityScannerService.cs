/*
 * Scans every product the Greek exposure service lists and turns each product's net GEX, DEX, TEX
 * and VEX into a direction, confidence label, risk warning and reasoning text. It asks the
 * strategy matcher for a best strategy, builds an execution plan for it, and resolves each
 * described leg to a listed option symbol through the exposure service. Products are handled one
 * after another. A failure in a product, IV lookup, plan or single leg is logged without stopping
 * the rest. Results under the minimum score are dropped, and the rest come back highest score
 * first.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 全市场交易机会扫描器
/// 选中最佳策略时调用 ResolveLegSymbolsAsync，把策略腿描述解析为真实合约符号，
/// 写入 Leg1Symbol ~ Leg4Symbol
/// </summary>
public class OpportunityScannerService : IOpportunityScannerService
{
    static readonly ILogger _logger = LogManager.CreateLogger("Scanner");

    private readonly IGreekExposureService _greekService;
    private readonly IOptionsStrategyMatcher _strategyMatcher;

    /// <summary>构造注入 IOptionsStrategyMatcher</summary>
    public OpportunityScannerService(IGreekExposureService greekService, IOptionsStrategyMatcher strategyMatcher)
    {
        _greekService = greekService;
        _strategyMatcher = strategyMatcher;
    }

    /// <summary>
    /// minScore filters on BestScore, which is 0 when no strategy matches, so such products are
    /// excluded whenever minScore is positive.
    /// </summary>
    public async Task<List<ProductOpportunity>> ScanAsync(int minScore = 6)
    {
        var opportunities = new List<ProductOpportunity>();
        var productIds = await _greekService.GetProductIdsAsync();

        _logger.LogInformation($"开始扫描 {productIds.Count} 个品种的交易机会");

        foreach (var productId in productIds)
        {
            try
            {
                var data = await _greekService.GetGreekExposureAsync(productId);
                // Products with no exposure rows are skipped before any analysis.
                if (data.Rows.Count == 0) continue;

                var opp = await AnalyzeProduct(productId, data);
                if (opp.BestScore >= minScore)
                    opportunities.Add(opp);
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "分析品种 " + productId + " 时出错: " + ex.Message);
            }
        }

        // Sorting after the loop puts the strongest opportunity first for the caller.
        opportunities = opportunities.OrderByDescending(o => o.BestScore).ToList();
        _logger.LogInformation($"扫描完成，找到 {opportunities.Count} 个符合条件的机会");
        return opportunities;
    }

    private async Task<ProductOpportunity> AnalyzeProduct(string productId, GreekExposureData data)
    {
        var opp = new ProductOpportunity
        {
            ProductId = productId,
            ProductName = ProductChineseName.GetDisplayLabel(productId),
            UnderlyingPrice = data.UnderlyingPrice,
            AnalyzedAt = DateTime.Now,
            Reasoning = ""
        };

        // ===== 方向判断 =====
        int bullish = 0, bearish = 0;
        // Only two signals vote: the signs of net GEX and net DEX, with zero counting for neither
        // side.
        if (data.TotalNetGEX > 0) bullish++; else if (data.TotalNetGEX < 0) bearish++;
        if (data.TotalNetDEX > 0) bullish++; else if (data.TotalNetDEX < 0) bearish++;

        // Examples: GEX>0 and DEX>0 give 看多, and GEX>0 with DEX<0 gives 震荡. GEX>0 with DEX exactly
        // 0 leaves bullish=1 and bearish=0, so it falls through to 观望.
        if (bullish >= 2 && bearish == 0) opp.Direction = "看多";
        else if (bearish >= 2 && bullish == 0) opp.Direction = "看空";
        else if (bullish > 0 && bearish > 0) opp.Direction = "震荡";
        else opp.Direction = "观望";

        int totalSignals = bullish + bearish;
        // Three stars need both signals plus |GEX| above 1000 and |DEX| above 100. For example,
        // GEX=500 and DEX=200, both positive, get two stars; both zero get one.
        if (totalSignals >= 2 && Math.Abs(data.TotalNetGEX) > 1000 && Math.Abs(data.TotalNetDEX) > 100)
            opp.Confidence = "★★★";
        else if (totalSignals >= 1)
            opp.Confidence = "★★☆";
        else
            opp.Confidence = "★☆☆";

        // ===== 风险警示 =====
        if (data.TotalNetGEX < 0)
            opp.RiskWarning = "⚠\uFE0F 负Gamma环境：价格可能加速波动，注意控制仓位和止损";
        else if (data.TotalNetTEX < 0)
            opp.RiskWarning = "⚠\uFE0F 负Theta环境：期权买方时间价值持续流失，避免长期持有虚值期权";
        else
            opp.RiskWarning = "常规市场风险，请合理控制仓位";

        // ===== 位置推理 =====
        var reasoning = new List<string>
        {
            $"【仪表盘】GEX={data.TotalNetGEX:N0}, DEX={data.TotalNetDEX:N0}, TEX={data.TotalNetTEX:N0}, VEX={data.TotalNetVEX:N0}",
            $"【方向】{opp.Direction} | 信心 {opp.Confidence}"
        };

        // Positive gamma zones — list strikes
        var posZones = data.PositiveZones.OrderByDescending(z => z.NetExposure).ToList();
        // Positive zones are listed largest exposure first and negative zones most negative first;
        // only the first three strikes of each reach the reasoning.
        var negZones = data.NegativeZones.OrderBy(z => z.NetExposure).ToList();

        if (posZones.Count > 0)
            reasoning.Add($"正Gamma集中区: {string.Join(", ", posZones.Take(3).Select(z => z.StrikePrice.ToString("F2")))}");
        if (negZones.Count > 0)
            reasoning.Add($"负Gamma集中区: {string.Join(", ", negZones.Take(3).Select(z => z.StrikePrice.ToString("F2")))}");

        // ===== 获取隐含波动率状态 → 传递给策略匹配器 =====
        decimal? ivPercentile = null;
        try
        {
            // The IV percentile is used only when the regime reports a current IV. Any failure
            // leaves it null, and the matcher then receives an empty IvRegime.
            var volRegime = await _greekService.GetVolRegimeAsync(productId);
            if (volRegime.CurrentIv.HasValue)
                ivPercentile = volRegime.IvPercentile;
        }
        catch { }

        // ===== 使用 OptionsStrategyMatcher 匹配策略 =====
        var marketCondition = new MarketCondition
        {
            Direction = opp.Direction,
            ConfidenceLevel = totalSignals >= 2 ? 3 : (totalSignals >= 1 ? 2 : 1),
            NetGEX = data.TotalNetGEX,
            NetDEX = data.TotalNetDEX,
            NetTEX = data.TotalNetTEX,
            NetVEX = data.TotalNetVEX,
            IvPercentile = ivPercentile,
            IvRegime = ivPercentile.HasValue
                ? VolRegimeData.ClassifyRegime(ivPercentile.Value)
                : ""
        };

        // ConfidenceLevel above counts signals only, so it can be 3 while the star label shows two
        // stars when magnitudes are small. Only the first returned strategy feeds BestStrategy,
        // BestScore and the plan.
        var topStrategies = _strategyMatcher.Match(marketCondition, 3,
            false, false);

        if (topStrategies.Count > 0)
        {
            // The score is set before plan generation, so a product whose plan throws keeps its
            // score and can still pass the minScore filter.
            opp.BestStrategy = topStrategies[0];
            opp.BestScore = topStrategies[0].Score;

            // 用 StrategyMatcher 生成执行计划
            try
            {
                var plan = _strategyMatcher.GenerateExecutionPlan(
                    topStrategies[0].Strategy, data, marketCondition);
                // Leg symbols are written into this same plan object afterwards, so both
                // opp.ExecutionPlan and the strategy's ExecutionPlan carry the resolved Leg1Symbol
                // to Leg4Symbol.
                opp.ExecutionPlan = plan;

                // 把策略腿描述解析为真实合约符号
                await ResolveLegSymbolsAsync(productId, topStrategies[0], plan);

                topStrategies[0].ExecutionPlan = plan;
                reasoning.Add($"【最佳策略】{topStrategies[0].Strategy.Name} (得分 {topStrategies[0].Score:F1}/10)");
                reasoning.Add($"【赚取】{plan.MonetizedGreek}");
                reasoning.Add($"【构建】{plan.EntryDescription}");
                reasoning.Add($"【退出】{plan.ExitCondition}");
                reasoning.Add($"【止盈】{plan.TakeProfitRule}");
                reasoning.Add($"【止损】{plan.StopLossRule}");
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "生成 " + productId + " 执行计划时出错: " + ex.Message);
            }
        }
        else
        {
            // No match gives score 0 and a single reasoning line.
            opp.BestScore = 0;
            reasoning.Add("未找到匹配的策略");
        }

        // Lines are joined in the order they were added: exposures, direction, zones, then
        // strategy details.
        opp.Reasoning = string.Join("\n", reasoning);
        return opp;
    }

    /// <summary>
    /// 从各腿描述中提取行权价与期权方向，查询实际上市的期权合约并写入 Leg1Symbol ~ Leg4Symbol
    /// </summary>
    private async Task ResolveLegSymbolsAsync(string productId, ScoredStrategy scoredStrategy, StrategyExecutionPlan plan)
    {
        // legFields only names the leg in logs; legValues supplies the text, and the index i also
        // chooses which LegNSymbol is set.
        var legFields = new[] { "StrikeLeg1", "StrikeLeg2", "StrikeLeg3", "StrikeLeg4" };
        var legValues = new[] { plan.StrikeLeg1, plan.StrikeLeg2, plan.StrikeLeg3, plan.StrikeLeg4 };

        for (int i = 0; i < legFields.Length; i++)
        {
            var legText = legValues[i];
            // Legs whose text mentions 标的 are skipped and keep no symbol.
            if (string.IsNullOrEmpty(legText) || legText.Contains("持有标的") || legText.Contains("标的"))
                continue;

            // 从描述中提取行权价格和方向
            var match = System.Text.RegularExpressions.Regex.Match(legText, @"(\d+\.?\d*)");
            // The first number in the text is taken as the strike; for example, '卖出看涨 5800' yields
            // 5800 with type 'C'. Text without a number is skipped.
            if (!match.Success) continue;
            if (!decimal.TryParse(match.Groups[1].Value, out var strikePrice)) continue;

            char optionType;
            // An explicit 看涨 or 看跌 in the text wins; otherwise the type comes from the strategy Id
            // table below, and unlisted Ids default to calls.
            if (legText.Contains("看涨")) optionType = 'C';
            else if (legText.Contains("看跌")) optionType = 'P';
            else
            {
                // 描述无方向：按策略 Id 约定
                optionType = scoredStrategy.Strategy.Id switch
                {
                    1 or 3 or 4 or 6 or 7 or 15 or 18 or 20 => 'C',
                    2 or 5 or 9 or 10 or 16 or 19 or 21 => 'P',
                    _ => 'C'
                };
            }

            try
            {
                var symbols = await _greekService.GetOptionSymbolsForStrikeAsync(productId, strikePrice, optionType);
                // With no listed contract for that strike and type, the leg stays unresolved and
                // the loop moves to the next one.
                if (symbols.Count == 0)
                {
                    _logger.LogWarning($"未找到 {productId} 行权价 {strikePrice:F0} 的{(optionType == 'C' ? "看涨" : "看跌")}期权");
                    continue;
                }

                // "近月" → 最近到期，"远月" → 最远到期
                string symbol;
                // Treats symbols[0] as the nearest expiry and the last element as the farthest. A
                // 远月 leg, or a buy leg without 近月, takes the farthest; a sell or 近月 leg takes the
                // nearest. For example, '买入看涨 5800' with three symbols picks symbols[2].
                if (symbols.Count == 1)
                {
                    symbol = symbols[0];
                }
                else if (legText.Contains("远月") || (legText.Contains("买入") && !legText.Contains("近月")))
                {
                    symbol = symbols[^1]; // 最远到期（最后一个 = 最远）
                }
                else if (legText.Contains("近月") || legText.Contains("卖出"))
                {
                    symbol = symbols[0]; // 最近到期
                }
                else
                {
                    symbol = symbols[0]; // 默认最近到期
                }

                switch (i)
                {
                    case 0: plan.Leg1Symbol = symbol; break;
                    case 1: plan.Leg2Symbol = symbol; break;
                    case 2: plan.Leg3Symbol = symbol; break;
                    case 3: plan.Leg4Symbol = symbol; break;
                }

                _logger.LogInformation($"Resolved {legFields[i]} '{legText}' → {symbol}");
            }
            catch (Exception ex)
            {
                // A failure on one leg is logged, and the remaining legs are still resolved.
                _logger.LogWarning(ex, $"解析合约符号失败 (leg{i+1}): {ex.Message}");
            }
        }
    }
}

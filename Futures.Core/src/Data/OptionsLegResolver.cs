/*
 * Turns a strategy execution plan's up to four text legs into concrete SavedStrategyLeg entries
 * and a suggested contract count. ResolveAsync reads the product margin rate, may inject a futures
 * leg, then resolves each remaining text through ResolveOptionLegAsync. That method gets candidate
 * symbols from the Greek service, drops near-expiry ones via the options table, picks one by
 * strategy id and month, and reads premium and multiplier. Leg failures are logged and become
 * HasUnresolvedLegs instead of exceptions. ComputeSizingAsync runs last and sizes from Legs[0], so
 * an injected futures leg must be added before the option legs.
 */
using Dapper;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Futures.Core.Data;

/// <summary>
/// 期权腿解析器
///
/// 把策略表内的"说明文字腿"解析成系统可执行的 [SavedStrategyLeg] 清单，
/// 同时按账户权益、开仓比例和保证金系数估算建议张数。
/// 结果存入 ResolvedOptionsPlan，供健壮性评估和 UI 显示。
///
/// 关键设计：
///   - 按行权价和看涨/看跌找候选合约；策略 11-16 以外的策略剔除临近到期的合约。
///   - 有主力月份时优先选用主力月份的候选合约。
///   - 选取规则：
///       · 策略 11-16：腿文本标"远月"取候选第 2 条，标"近月"取候选第 1 条，否则取主力月份候选首条
///       · 策略 1/2：取候选第 2 条
///       · 其他策略：取主力月份候选首条
///   - 无主力合约时直接用全部候选。
/// </summary>
public class OptionsLegResolver : IOptionsLegResolver
{
    /// <summary>
    /// 期权开新仓允许的最小剩余到期天数。
    /// 临近月份的期权进入 Gamma 爆炸 + Theta 急速衰减阶段，
    /// 本阈值作为开仓候选过滤项。
    /// </summary>
    internal const int MinDaysToExpiry = 21;


    /// <summary>
    /// Static logger shared by all instances; failure paths in this class log a warning here and
    /// continue instead of throwing.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("OptionsLegResolver");

    private readonly IGreekExposureService _greekService;
    private readonly IFuturesDataService _dataService;
    private readonly IProductParamService _productParamService;
    /// <summary>
    /// Connection factory for the direct Npgsql queries against the options and
    /// quotes_option_realtime tables in the helper methods.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public OptionsLegResolver(
        IGreekExposureService greekService,
        IFuturesDataService dataService,
        IProductParamService productParamService,
        IDbConnectionFactory db)
    {
        _greekService = greekService;
        _dataService = dataService;
        _productParamService = productParamService;
        _db = db;
    }

    // ----------------------------------------------------------------
    // 公共入口
    // ----------------------------------------------------------------

    /// <summary>
    /// 把策略执行计划 + 腿文本 + 建议张数 解析为已就位的腿和建议张数。
    /// 池中可能没有对应期权报价时，返回 HasUnresolvedLegs=true，供上层决定是否阻止开仓。
    /// </summary>
    public async Task<ResolvedOptionsPlan> ResolveAsync(
        string productId,
        string exchangeId,
        int strategyId,
        string strategyName,
        StrategyExecutionPlan plan,
        decimal underlyingPrice,
        string primaryContractMonth, // 主力月份
        string direction)
    {
        // The result starts with the plan's descriptive and take-profit/stop-loss fields copied
        // over. A null primary month is stored as an empty string here, while the raw value,
        // possibly null, is passed on to leg resolution.
        var result = new ResolvedOptionsPlan
        {
            StrategyId = strategyId,
            StrategyName = strategyName,
            Direction = direction,
            UnderlyingPrice = underlyingPrice,
            ContractMonth = primaryContractMonth ?? "",
            EntryDescription = plan.EntryDescription,
            TakeProfitRule = plan.TakeProfitRule,
            StopLossRule = plan.StopLossRule,
            TakeProfitSpec = plan.TakeProfitSpec,
            StopLossSpec = plan.StopLossSpec
        };

        // 保证金系数（缺失时保持默认值）
        try
        {
            // Any exception, or a null or non-positive rate, is ignored, so MarginRate keeps
            // whatever value a new ResolvedOptionsPlan starts with.
            var mr = await _productParamService.GetMarginRateAsync(productId);
            if (mr.HasValue && mr.Value > 0) result.MarginRate = mr.Value;
        }
        catch { }

        // ---- 把"持有标的"这种非期权腿当作期货腿处理 ----
        // 策略 3 / 17 的"持有标的" → 买入期货腿；策略 4 的"做空标的" → 卖出期货腿
        var legTexts = new[] { plan.StrikeLeg1, plan.StrikeLeg2, plan.StrikeLeg3, plan.StrikeLeg4 };
        // Strategies 3 and 17 check only the first leg text, while strategy 4 checks the entry
        // description. Either way the futures leg is added before any option leg, so it becomes
        // Legs[0] for sizing.
        if ((strategyId == 3 || strategyId == 17) && legTexts[0].Contains("持有标的"))
        {
            var futLeg = await BuildFuturesLegAsync(productId, exchangeId, "BUY", underlyingPrice);
            // A failed futures leg marks the plan unresolved, but the option legs are still
            // resolved, so the result lists whatever could be found.
            if (futLeg != null) result.Legs.Add(futLeg); else result.HasUnresolvedLegs = true;
        }
        else if (strategyId == 4 && plan.EntryDescription.Contains("做空标的"))
        {
            var futLeg = await BuildFuturesLegAsync(productId, exchangeId, "SELL", underlyingPrice);
            if (futLeg != null) result.Legs.Add(futLeg); else result.HasUnresolvedLegs = true;
        }

        for (int i = 0; i < legTexts.Length; i++)
        {
            var leg = legTexts[i];
            // Texts naming the underlying are skipped because the futures leg above stands for
            // them. Empty slots are skipped without marking the plan unresolved.
            if (string.IsNullOrEmpty(leg) || leg.Contains("持有标的") || leg.Contains("做空标的"))
                continue;
            // The 1-based index is only used in log messages.
            var resolved = await ResolveOptionLegAsync(productId, exchangeId, strategyId, i + 1, leg, primaryContractMonth, underlyingPrice);
            if (resolved == null)
            {
                result.HasUnresolvedLegs = true;
                continue;
            }
            result.Legs.Add(resolved);
        }

        // An empty leg list counts as unresolved, which also makes ComputeSizingAsync return
        // without setting a suggested volume.
        if (result.Legs.Count == 0)
        {
            result.HasUnresolvedLegs = true;
        }

        // ---- 建议张数计算 ----
        //   开仓诉求按账户权益和单次开仓比例共同决定：
        //     卖方：建议张数 = AccountEquity × PositionRatio / (标的价 × 乘数 × MarginRate)
        //     买方：建议张数 = AccountEquity × PositionRatio / (主力期权 premium × 乘数)
        // 以第一条腿为准
        await ComputeSizingAsync(result, plan);

        return result;
    }

    /// <summary>
    /// 解析单条期权腿文本，返回完整的 SavedStrategyLeg。
    /// </summary>
    private async Task<SavedStrategyLeg?> ResolveOptionLegAsync(
        string productId,
        string exchangeId,
        int strategyId,
        int legIndex,
        string legText,
        string? primaryContractMonth,
        decimal underlyingPrice)
    {
        // Any exception from parsing, candidate lookup or symbol choice is caught at the bottom
        // and becomes a null leg. The quote and multiplier lookups have their own catches, so they
        // fall back to defaults instead.
        try
        {
            // 从腿描述里提取：行权价 (必填) + CALL/PUT (必填)
            var strikeMatch = Regex.Match(legText, @"(\d+\.?\d*)");
            // The first run of digits, with an optional decimal part, is taken as the strike, so
            // in "卖出看跌 3400 ×2" the strike is 3400.
            if (!strikeMatch.Success)
            {
                _logger.LogWarning("期权腿{leg}文本未含行权价: {text}", legIndex, legText);
                return null;
            }
            if (!decimal.TryParse(strikeMatch.Groups[1].Value, out var strikePrice))
                return null;

            // 期权类型（"看涨" → C；"看跌" → P）
            char optionType;
            // An explicit 看涨 or 看跌 wins. Otherwise the strategy id decides, and ids not listed
            // default to call.
            if (legText.Contains("看涨")) optionType = 'C';
            else if (legText.Contains("看跌")) optionType = 'P';
            else
            {
                // 缺类型推断：用策略方向推断
                optionType = strategyId switch
                {
                    1 or 3 or 4 or 6 or 7 or 15 or 18 or 20 => 'C',
                    2 or 5 or 9 or 10 or 16 or 19 or 21 => 'P',
                    _ => 'C'
                };
            }

            // 找候选合约
            var symbols = await _greekService.GetOptionSymbolsForStrikeAsync(productId, strikePrice, optionType);
            // No candidate at that strike and type fails only this leg.
            if (symbols.Count == 0)
            {
                _logger.LogWarning("未找到 {product} 行权价 {strike:F0} 的 {type} 期权，腿{leg}未解析",
                    productId, strikePrice, optionType == 'C' ? "看涨" : "看跌", legIndex);
                return null;
            }
            // 策略 11-16 以外：剔除剩余 < MinDaysToExpiry 天的合约；
            // 若全部临近到期则保留原候选，保证交割前仍能完成对冲平仓。
            if (strategyId < 11 || strategyId > 16)
            {
                // Strategies 11 to 16 skip this step and keep every candidate, including those
                // within MinDaysToExpiry days of expiry.
                var filtered = await FilterByMinDaysAsync(productId, symbols, MinDaysToExpiry);
                // An empty filtered list falls back to the unfiltered candidates rather than
                // failing the leg. This happens when every candidate is near expiry or lacks an
                // expiry date in the table.
                if (filtered.Count > 0)
                {
                    symbols = filtered;
                }
                else if (symbols.Count > 0)
                {
                    _logger.LogWarning("期权腿{leg}候选全部临近到期（剩余<{min}天），按可用最远月回退",
                        legIndex, MinDaysToExpiry);
                }
            }

            // ---- 根据策略+文本选合约 ----
            var sorted = new List<string>(symbols);
            // sorted holds the primary-month subset when one exists. With a single candidate or no
            // month, it stays a copy of all candidates.
            if (!string.IsNullOrEmpty(primaryContractMonth) && symbols.Count > 1)
            {
                // 只保留主力月份的候选。用正则要求 primaryMonth 前后不能紧跟数字（即独立 token），
                // 避免误匹配更长的连续数字。
                var pattern = @"(?<![0-9])" + Regex.Escape(primaryContractMonth) + @"(?![0-9])";
                // For month "2509", a symbol containing "-2509-" matches, while one containing
                // "12509" or "25091" does not.
                var matched = symbols.Where(s => Regex.IsMatch(s, pattern)).ToList();
                // No match keeps every candidate, so a missing primary-month contract does not
                // fail the leg.
                if (matched.Count > 0) sorted = matched;
            }

            string selectedSym;
            // A single candidate is used directly, whatever the strategy or leg text says.
            if (symbols.Count == 1)
            {
                selectedSym = symbols[0];
            }
            else if (strategyId >= 11 && strategyId <= 16)
            {
                // 远月 and 近月 index into the full candidate list, in the order returned by the Greek
                // service and the filter, not into the primary-month subset.
                if (legText.Contains("远月"))
                {
                    // 显式"远月" → 取候选第 2 条
                    selectedSym = symbols.Count > 1 ? symbols[1] : symbols[^1];
                }
                else if (legText.Contains("近月"))
                {
                    // 显式"近月" → 取候选第 1 条
                    selectedSym = symbols[0];
                }
                else
                {
                    // 无标注 → 取主力月份候选首条
                    selectedSym = sorted[0];
                }
            }
            else if (strategyId == 1 || strategyId == 2)
            {
                // At this point at least two candidates exist, so strategies 1 and 2 take the
                // second entry of the full list.
                selectedSym = symbols.Count > 1 ? symbols[1] : symbols[0];
            }
            else
            {
                // Every other strategy takes the first primary-month candidate, or the first
                // candidate overall when no month matched.
                selectedSym = sorted[0];
            }

            // 买卖方向
            string direction = "BUY";
            // Any text containing 卖 makes a sell leg; all other text makes a buy leg.
            if (legText.Contains("卖出") || legText.Contains("卖")) direction = "SELL";

            // 数量
            int quantity = 1;
            // A form such as "×2", "x2" or "X 2" sets the quantity. The "2份" form is tried only
            // when that form is absent, and with neither the quantity stays 1.
            var qtyMatch = Regex.Match(legText, @"[×xX]\s*(\d+)");
            if (qtyMatch.Success)
                int.TryParse(qtyMatch.Groups[1].Value, out quantity);
            else
            {
                var legacyMatch = Regex.Match(legText, @"(\d+)\s*份");
                if (legacyMatch.Success)
                    int.TryParse(legacyMatch.Groups[1].Value, out quantity);
            }

            // 取最新 premium（用于权利金视角的买方张数估算）
            // 先用回退值（标的价），再用真实行情覆盖
            double entryPrice = (double)underlyingPrice;
            // Until a positive last price is found, the entry price is the underlying price, so a
            // missing quote yields a leg priced at the underlying level.
            try
            {
                var opt = await _dataService.GetLatestOptionQuoteAsync(selectedSym);
                if (opt != null && opt.LastPrice.HasValue && opt.LastPrice.Value > 0)
                {
                    entryPrice = (double)opt.LastPrice.Value;
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "获取 {sym} 权利金失败", selectedSym); }

            // 合约乘数：从期权合约读取真实 multiplier，不能统一写死。
            double multiplier = 1.0;
            try
            {
                // Any value the data service returns replaces the 1.0 default; only an exception
                // keeps it.
                var optionMultiplier = await _dataService.GetOptionMultiplierAsync(selectedSym);
                multiplier = (double)optionMultiplier;
            }
            catch (Exception ex) { _logger.LogWarning(ex, "获取 {sym} 乘数失败", selectedSym); }

            // InstrumentName keeps the raw leg text, so the original description stays visible
            // beside the chosen symbol.
            return new SavedStrategyLeg
            {
                Symbol = selectedSym,
                ExchangeId = exchangeId,
                UnderlyingSymbol = productId,
                InstrumentName = legText,
                OptionType = optionType,
                StrikePrice = strikePrice,
                Quantity = quantity,
                Direction = direction,
                EntryPrice = entryPrice,
                Multiplier = multiplier
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "期权腿{leg}解析异常: {msg}", legIndex, ex.Message);
            return null;
        }
    }

    // ----------------------------------------------------------------
    // 辅助方法
    // ----------------------------------------------------------------

    private async Task<List<string>> SortByLiquidityAsync(List<string> symbols)
    {
        // Scores each symbol by its largest last_price × volume over the past 24 hours plus a
        // small open-interest term, so open interest only breaks near ties: turnover 50,000 with
        // OI 10,000 scores 50,001. Lists of zero or one symbol come back unchanged, as does the
        // input on any database error.
        if (symbols.Count <= 1) return symbols;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            // 取每个候选的当日最大成交额（成交量 × 价格）+ OI
            var scored = new List<(string Sym, decimal Score)>();
            foreach (var sym in symbols)
            {
                decimal score = 0;
                // Each symbol gets its own query on the shared open connection. The reader is
                // disposed at the end of each iteration before the next command runs, as Npgsql
                // allows only one open reader per connection.
                await using var cmd = new NpgsqlCommand(@"
                    SELECT COALESCE(MAX(last_price * volume), 0) AS turnover,
                           COALESCE(MAX(open_interest), 0) AS oi
                    FROM quotes_option_realtime
                    WHERE symbol = @sym AND datetime > NOW() - INTERVAL '24 hours'", conn);
                cmd.Parameters.AddWithValue("@sym", sym);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    var turnover = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                    var oi = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                    score = turnover * 1 + oi * 0.0001m;
                }
                scored.Add((sym, score));
            }
            // 降序：成交额大的排前
            return scored.OrderByDescending(s => s.Score).Select(s => s.Sym).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "期权流动性排序失败，保持原顺序: " + ex.Message);
            return symbols; // 出错时保持原顺序
        }
    }

    /// <summary>
    /// 按到期日过滤：只保留剩余天数 ≥ <paramref name="minDays"/> 的合约。
    /// 通过直接查询 options 表获取 expiry_date。
    /// 查询失败时返回原列表。
    /// </summary>
    private async Task<List<string>> FilterByMinDaysAsync(string productId, List<string> symbols, int minDays)
    {
        // Runs one expiry_date lookup per symbol on a single connection and compares calendar
        // dates only, so with minDays 21 a contract expiring exactly 21 days after today is kept.
        // Symbols with no row or a non-DateTime value are dropped, while any exception returns the
        // whole input list unfiltered.
        if (symbols.Count == 0) return symbols;
        try
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            var result = new List<string>();
            foreach (var sym in symbols)
            {
                await using var cmd = new NpgsqlCommand(
                    @"SELECT expiry_date FROM options WHERE symbol = @sym",
                    conn);
                cmd.Parameters.AddWithValue("@sym", sym);
                var expiry = await cmd.ExecuteScalarAsync();
                if (expiry is not DateTime d)
                {
                    // 数据库里没这条合约的到期日 → 不保留
                    continue;
                }
                if ((d.Date - DateTime.Today).TotalDays >= minDays)
                    result.Add(sym);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "期权到期过滤失败，按原始候选继续: " + ex.Message);
            return symbols;
        }
    }


    /// <summary>
    /// 为策略 3/17/4 的「期货腿」构造 SavedStrategyLeg。
    /// 先按 productId 反查活跃期货合约，再查当前最新价。
    /// </summary>
    private async Task<SavedStrategyLeg?> BuildFuturesLegAsync(
        string productId,
        string exchangeId,
        string direction,
        decimal underlyingPrice)
    {
        try
        {
            // An options product id is replaced by its futures product id when the mapper has one.
            // The lowercase comparison below then picks the matching contract with the earliest
            // expiry not yet passed.
            var productCode = productId.ToLowerInvariant();
            if (FuturesOptionProductMapper.TryGetFuturesProductId(productCode, out var mappedProductId) && mappedProductId != null)
                productCode = mappedProductId;

            // 通过 productId 找最近到期的活跃期货合约
            var allFut = await _dataService.GetFuturesAsync();
            var contract = allFut
                .Where(f => f.ProductId?.ToLower() == productCode && f.ExpiryDate >= DateTime.Now)
                .OrderBy(f => f.ExpiryDate)
                .FirstOrDefault();

            if (contract == null)
            {
                _logger.LogWarning("未找到 {product} 的活跃期货合约，无法注入期货腿", productCode);
                return null;
            }

            var symbol = contract.Symbol;
            // A missing or non-positive futures price falls back to underlyingPrice. The check
            // after that fallback fails the leg only when underlyingPrice is non-positive as well.
            var price = await _dataService.GetLatestFuturesPriceAsync(symbol);
            if (price == null || price.Value <= 0)
            {
                // 最新期货价格缺失时用 underlyingPrice 兜底，避免期货腿 StrikePrice=0
                price = underlyingPrice;
            }
            if (price == null || price.Value <= 0) return null; // 兜底后仍<=0 才 bail

            // A product-parameter multiplier greater than 1 wins; otherwise the contract
            // multiplier lookup is tried. Values of 1 or less, or any exception, leave 1.0.
            double multiplier = 1.0;
            try
            {
                var productMultiplier = await _productParamService.GetMultiplierAsync(productCode);
                if (productMultiplier.HasValue && productMultiplier.Value > 1)
                {
                    multiplier = productMultiplier.Value;
                }
                else
                {
                    var futureMultiplier = await _dataService.GetOptionMultiplierAsync(symbol);
                    if (futureMultiplier > 1m) multiplier = (double)futureMultiplier;
                }
            }
            catch { /* 默认 1 */ }

            // StrikePrice and EntryPrice both carry the futures price. OptionType 'F' is what
            // ComputeSizingAsync checks to choose the margin formula.
            return new SavedStrategyLeg
            {
                Symbol = symbol,
                ExchangeId = exchangeId,
                UnderlyingSymbol = productId,
                InstrumentName = (direction == "BUY" ? "持有标的" : "做空标的") + " (期货腿)",
                OptionType = 'F',  // F=Futures, 区别于 C/P
                StrikePrice = price.Value,
                Quantity = 1,
                Direction = direction,
                EntryPrice = (double)price.Value,
                Multiplier = multiplier
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "期货腿构建失败 {product}: {msg}", productId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 计算建议张数：按第一条腿的方向区分买方与卖方
    ///
    /// 卖方或期货腿（第一条腿为 SELL 或期货）：
    ///     张数 = 账户权益 × 开仓比例 / (标的价 × 乘数 × MarginRate)
    /// 买方：
    ///     张数 = 账户权益 × 开仓比例 / (单张权利金 × 乘数)
    /// 至少 1 张。
    /// </summary>
    private async Task ComputeSizingAsync(ResolvedOptionsPlan plan, StrategyExecutionPlan src)
    {
        // Example seller: equity 1,000,000, ratio 0.1, underlying 3500, multiplier 10 and margin
        // rate 0.12 give a per-contract cost of 4,200. 100,000 / 4,200 = 23.8, truncated to 23,
        // with EstimatedCost 96,600. A buyer paying premium 50 with multiplier 10 costs 500 per
        // contract, which gives 200.
        try
        {
            // 有未解析腿或无腿时不计算
            if (plan.HasUnresolvedLegs || plan.Legs.Count == 0) return;

            // Legs[0] is the futures leg when one was injected, so strategies 3, 4 and 17 size
            // from a futures leg; a futures leg, long or short, uses the margin formula.
            var primary = plan.Legs[0];

            // ---- 主流程: 构建一个 "perContractCost" 表示每张所需资金 ----
            decimal perContractCost;
            if (primary.Direction == "SELL" || primary.OptionType == 'F')
            {
                // 卖方期权或期货腿 — 保证金按标的市值 × MarginRate
                perContractCost = plan.UnderlyingPrice * (decimal)primary.Multiplier * plan.MarginRate;
            }
            else
            {
                // 买方期权 — 资金 = 权利金 × 乘数
                // 权利金取最新报价，缺失时用腿的开仓价。
                decimal premium = (decimal)primary.EntryPrice;
                // The quote is fetched again here. On failure or a non-positive price, the leg's
                // EntryPrice is used, and that may itself be the underlying-price fallback.
                try
                {
                    var latest = await _dataService.GetLatestOptionQuoteAsync(primary.Symbol);
                    if (latest != null && latest.LastPrice.HasValue && latest.LastPrice.Value > 0)
                        premium = latest.LastPrice.Value;
                }
                catch { }
                perContractCost = premium * (decimal)primary.Multiplier;
            }

            // A zero cost, such as from a zero multiplier or margin rate, leaves SuggestedVolume,
            // EstimatedCost and the note unset instead of dividing by zero.
            if (perContractCost <= 0) return;

            // The cast truncates toward zero. Because of the floor of 1, an account too small for
            // one contract still gets a suggestion of 1, and EstimatedCost then exceeds the
            // budgeted amount.
            int suggested = (int)(src.AccountEquity * src.PositionRatio / perContractCost);
            if (suggested < 1) suggested = 1;

            plan.SuggestedVolume = suggested;
            plan.EstimatedCost = perContractCost * suggested;
            plan.ResolveNote = $"建议 {suggested} 张，占用约 {plan.EstimatedCost:N0} 元";
        }
        catch (Exception ex)
        {
            // A failure here leaves the sizing fields as they were, and the resolved legs are
            // still returned to the caller.
            _logger.LogWarning(ex, "期权建议仓位计算失败: {msg}", ex.Message);
        }
    }
}

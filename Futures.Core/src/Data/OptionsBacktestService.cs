/*
 * Backtests option combination strategies on one futures product. Each scheduled entry date gets a
 * front expiry group from the option chain, plus a far group for the calendar and diagonal ids.
 * The run then finds the matching future's daily bars, builds legs around a dynamic at-the-money
 * strike and prices the entry from option quotes or a Black fallback. Each trade walks the
 * future's bars until expiry settlement, a holding limit, stop-loss, take-profit or the end of
 * data. The trades go onto the result, and FinalizeResult derives counts and premium totals before
 * calling the shared metric routines.
 */
using Futures.Core.Logging;
using Futures.Core.Models;
using Futures.Core.Services;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

public class OptionsBacktestService : IOptionsBacktestService
{
    /// <summary>
    /// Annualised volatility used when a leg has no quote to price from, when implied volatility
    /// cannot be solved, and as a leg's default IV; 0.25 means 25%.
    /// </summary>
    const double FallbackSigma = 0.25;
    /// <summary>
    /// Annual risk-free rate passed to both Black pricing and implied-volatility solving; 0.02
    /// means 2%.
    /// </summary>
    const double RiskFreeRate  = 0.02;

    /// <summary>
    /// One static logger shared by every instance, used for completion, no-data and load-failure
    /// messages.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("OptionsBacktest");

    /// <summary>
    /// Source of option chains, option and futures daily quotes, and the product's futures contract
    /// months.
    /// </summary>
    private readonly IFuturesDataService _dataService;

    public OptionsBacktestService(IFuturesDataService dataService)
    {
        _dataService = dataService;
    }

    // ── 策略模板（全部来源于 OptionsStrategy.All）──────────────
    public Task<List<BacktestStrategyTemplate>> GetStrategyTemplatesAsync()
    {
        // Each call maps the strategy list afresh, so callers receive new template objects every
        // time.
        var list = OptionsStrategy.All.Select(MapTemplate).ToList();
        return Task.FromResult(list);
    }

    /// <summary>
    /// Description uses the scenario text and falls back to the construction text when the scenario
    /// is null or empty; SignalType repeats Category.
    /// </summary>
    static BacktestStrategyTemplate MapTemplate(OptionsStrategy s) => new()
    {
        // 基本信息
        Id = s.Id, Name = s.Name,
        Description = string.IsNullOrEmpty(s.Scenario) ? s.Construction : s.Scenario,
        SignalType = s.Category, Category = s.Category,
        Direction  = DeriveDirection(s),
        Construction = s.Construction, Scenario = s.Scenario,
        RiskDescription = s.RiskDescription,
        MaxProfit = s.MaxProfit, MaxLoss = s.MaxLoss, BreakEven = s.BreakEven,
        Complexity = s.Complexity,
        MinConfidence = s.MinConfidence, Suitability = s.Suitability,
        // 权重
        BullishWeight    = s.BullishWeight,   BearishWeight = s.BearishWeight,
        NeutralWeight    = s.NeutralWeight,    VolUpWeight  = s.VolUpWeight,
        VolDownWeight    = s.VolDownWeight,    ThetaPosWeight = s.ThetaPosWeight,
        ThetaNegWeight   = s.ThetaNegWeight,  GammaPosWeight= s.GammaPosWeight,
        GammaNegWeight   = s.GammaNegWeight,
    };

    /// <summary>
    /// Only the bullish and bearish weights are compared, and the other weights play no part. A
    /// tie, including both being zero, gives the neutral label: weights 0.6 and 0.6 return 震荡.
    /// </summary>
    static string DeriveDirection(OptionsStrategy s)
    {
        if (s.BullishWeight > s.BearishWeight) return "看多";
        if (s.BearishWeight > s.BullishWeight) return "看空";
        return "震荡";
    }

    // ── 核心回测 ─────────────────────────────────────────────
    public async Task<OptionsBacktestResult> RunBacktestAsync(OptionsBacktestConfig config)
    {
        // Times the whole run for the completion log line.
        var sw = Stopwatch.StartNew();
        // Only the listed config fields are copied into the result. For an id missing from
        // OptionsStrategy.All, the name falls back to the generic "策略{id}" template.
        var result = new OptionsBacktestResult
        {
            Config = new BacktestConfig
            {
                ProductId = config.ProductId, StrategyId = config.StrategyId,
                StartDate = config.StartDate, EndDate = config.EndDate,
                InitialCapital = config.InitialCapital,
            },
            StrategyName = GetStrategyTemplate(config.StrategyId).Name,
            StrategyCategory = GetStrategyTemplate(config.StrategyId).Category
        };

        // The product id is mapped to the query parameter that selects the option chain by
        // underlying.
        var underlyingParam = FuturesOptionProductMapper.GetOptionQueryParam(config.ProductId);
        var chain = await _dataService.GetOptionsByUnderlyingAsync(underlyingParam);

        // With no option contracts, the result is returned with only a note. FinalizeResult is not
        // reached on this path.
        if (chain.Count == 0)
        {
            result.Note = $"未找到品种 {config.ProductId}（标的 {underlyingParam}）的期权合约数据";
            _logger.LogInformation(result.Note ?? "");
            return result;
        }

        // 按到期月分组
        var expiryGroups = chain
            .Where(c => c.ExpiryDate.HasValue)
            .GroupBy(c => c.ExpiryDate!.Value.Date)
            .OrderBy(g => g.Key)
            .ToList();

        // The exchange id comes from the first contract in the chain and prefixes every futures
        // symbol built below.
        var exchangeId = chain[0].ExchangeId;
        // Loaded once per run; only needed when an option's underlying code has no letters.
        var futuresSymbols = await LoadFuturesContractSymbolsAsync(exchangeId, config.ProductId);
        // Candidate dates are ascending and begin at StartDate, so the window checks below skip
        // early dates and stop at the first date past EndDate.
        var entryDates = BuildEntryDates(config);

        // Counts simulated trades; FinalizeResult uses it only to decide whether to write the
        // no-signal note.
        int executedTrades = 0;

        foreach (var candidate in entryDates)
        {
            if (candidate.Date < result.Config.StartDate.Date) continue;
            if (candidate.Date > result.Config.EndDate.Date) break;

            // Ids 11 to 16 are the calendar and diagonal layouts, which sell or buy in one expiry
            // and take the opposite side in the next.
            var needsFarMonth = config.StrategyId is >= 11 and <= 16;
            // Both groups must lie at least MinDaysToExpiry after the candidate; a missing group
            // skips this candidate rather than ending the run.
            var (expiryGroup, farExpiryGroup) = PickExpiries(expiryGroups, candidate.Date, config, needsFarMonth);
            if (expiryGroup == null) continue;
            if (needsFarMonth && farExpiryGroup == null) continue;
            var expiryDate = expiryGroup.Key;

            // Commodity options carry their own future (al2611, SR611), which need not be the
            // expiry month's: exchange options expire the month before delivery. Index options
            // carry the index code, so their future is the expiry month's (codes such as 2611).
            var underlying = expiryGroup.First().UnderlyingSymbol;
            // When the underlying code holds any letter, it is used as the futures contract
            // directly. Otherwise the product's contract list is searched for the expiry's yyMM
            // token, so an expiry whose yyMM is 2611 resolves to the contract containing 2611. No
            // match skips the candidate.
            var futSymbol = underlying.Any(char.IsLetter) ? $"{exchangeId}.{underlying}"
                : FindFuturesSymbolForMonth(futuresSymbols, expiryDate) is { } futMonth ? $"{exchangeId}.{config.ProductId}{futMonth}" : null;
            if (futSymbol == null) continue;

            // Bars are fetched for the whole configured window, not from the candidate onward, so
            // the entry bar must be located below.
            var futQuotes = await _dataService.GetDailyQuotesAsync(futSymbol, config.StartDate, config.EndDate);
            if (futQuotes.Count == 0) continue;

            // Takes the first bar on or after the candidate, so a candidate on a non-trading day
            // enters on the next trading day.
            var entryIdx = futQuotes.FindIndex(q => q.TradeDate.Date >= candidate.Date);
            if (entryIdx < 0) continue;

            var entryDate = futQuotes[entryIdx].TradeDate.Date;
            // Close is preferred, then settlement; a bar with neither gives 0 and the candidate is
            // skipped.
            var underlyingAtEntry = GetFuturesPrice(futQuotes[entryIdx]);
            if (underlyingAtEntry <= 0) continue;

            // Legs come from the front group's contracts and, for ids 11 to 16, from the far
            // group. The null-forgiving marks only silence the compiler.
            var legs = BuildLegs(config.StrategyId, expiryGroup.ToList(), farExpiryGroup?.ToList(), underlyingAtEntry!, futSymbol);
            // An empty leg list means a required strike was not listed or the id has no layout,
            // and the candidate is skipped.
            if (legs.Count == 0) continue;

            // Leg quotes are loaded for each entry; legs sharing a symbol share one load.
            var legQuotes = await LoadLegQuotesAsync(legs, config.StartDate, config.EndDate);
            foreach (var leg in legs)
            {
                // Futures legs have no option quote series, so their Quotes stay null and
                // IndexOptionQuotes leaves them out.
                if (leg.OptionType == 'F') continue;
                if (legQuotes.TryGetValue(leg.Symbol, out var q))
                    leg.Quotes = q;
            }

            // Volume is the number of leg sets held; every money total below is either per set or
            // multiplied by it.
            var volume = ResolveVolume(config, legs, underlyingAtEntry!);
            // Each lot is charged on both entry and exit, hence the factor 2. Example: four legs
            // of Qty 1, one lot and slippage 1 give 1 × 4 × 2 × 1 = 8.
            var slippageTotal = config.SlippagePerLot * legs.Sum(l => l.Qty) * 2 * volume;
            // Commission uses the same quantity count as slippage: total leg quantity, times two
            // for entry and exit, times volume.
            var commissionTotal = config.CommissionPerLot * legs.Sum(l => l.Qty) * 2 * volume;

            // Signed premium for one set of legs: bought legs add their cost, sold legs subtract
            // what they bring in, so a credit strategy ends negative.
            decimal entryNetPremium = 0;
            foreach (var leg in legs)
            {
                // A futures leg enters at the underlying price, gets IV 0 and is left out of
                // entryNetPremium.
                if (leg.OptionType == 'F')
                {
                    leg.EntryPrice = underlyingAtEntry;
                    leg.IV = 0;
                    continue;
                }
                // At entry the raw quote lists are searched directly, because the date index is
                // only built inside SimulateTrade.
                var q = GetOptionQuote(legQuotes, leg.Symbol, entryDate);
                // Time to expiry in years uses the leg's own expiry, or the group's when the leg
                // has none. It is floored at 0.0001 so pricing never sees zero or negative time;
                // 73 days gives 0.2.
                var days = Math.Max(((leg.Expiry ?? expiryDate) - entryDate).TotalDays / 365.0, 0.0001);
                if (q == null)
                {
                    // Without a quote on the entry date, the leg is priced by Black with the
                    // fallback volatility, and that volatility is stored as its IV.
                    q = (decimal)OptionPricingService.BlackPrice(
                        leg.OptionType.ToString().ToLowerInvariant(),
                        (double)underlyingAtEntry!, (double)leg.Strike, days, RiskFreeRate, FallbackSigma);
                    leg.IV = FallbackSigma;
                }
                else
                {
                    // IV is solved from the quoted price so later days without quotes can be
                    // re-priced consistently; a failed solve (null) falls back to 0.25.
                    var iv = OptionPricingService.ImpliedVolatility((double)q.Value, (double)underlyingAtEntry!,
                        (double)leg.Strike, days, RiskFreeRate, leg.OptionType.ToString().ToLowerInvariant());
                    leg.IV = iv ?? FallbackSigma;
                }

                // Slippage moves every fill against the position: with a quote of 50 and slippage
                // 1, a buy enters at 51 and a sell at 49.
                leg.EntryPrice = leg.Direction == "BUY" ? q.Value + config.SlippagePerLot : q.Value - config.SlippagePerLot;
                // Example: a bought leg at 51 with multiplier 10 and Qty 1 adds 510; a sold leg at
                // 30 with Qty 2 subtracts 600, leaving -90.
                entryNetPremium += leg.EntryPrice * leg.Multiplier * leg.Qty * (leg.Direction == "BUY" ? 1 : -1);
            }

            // The trade is simulated from the same entry bar used for pricing, with per-set
            // premium and the volume-wide cost totals.
            var trade = SimulateTrade(config, legs, futQuotes, entryIdx, expiryDate,
                entryNetPremium, volume, slippageTotal, commissionTotal);

            result.Trades.Add(trade);
            executedTrades++;
        }

        // Runs once after all candidates, whether or not any trade was made.
        FinalizeResult(result, config, executedTrades);
        sw.Stop();
        _logger.LogInformation($"{result.StrategyName} 完成: {executedTrades} 笔, 耗时 {sw.ElapsedMilliseconds}ms, PnL={result.TotalPnL:N2}");
        return result;
    }

    // ── 组合构建（横截面选腿 + 动态 ATM）──
    static List<BacktestLeg> BuildLegs(int strategyId, List<OptionContract> chain,
        List<OptionContract>? farChain, decimal underlying, string futSymbol)
    {
        // ATM and step come from the front chain only, using the entry price of the future.
        var (atm, step) = FindATMStrike(chain, underlying);
        // The multiplier of the first front contract is used when positive, otherwise 1; MakeLeg
        // still prefers each contract's own multiplier.
        var mult = chain.FirstOrDefault()?.Multiplier > 0 ? chain.First().Multiplier : 1;
        // One step above and below ATM, not snapped to listed strikes. FindContract needs an exact
        // strike, so a layout using an unlisted up or down strike yields no legs.
        decimal up = atm + step, down = atm - step;

        // Strikes from both expiries, sorted ascending, that the OTM and far-OTM targets are
        // snapped to.
        var realStrikes = chain
            .Concat(farChain ?? new())
            .Select(c => c.StrikePrice).Distinct().OrderBy(s => s).ToList();
        // Strikes of the far expiry alone, used to snap calendar and diagonal far legs.
        var farStrikes = (farChain ?? new())
            .Select(c => c.StrikePrice).Distinct().OrderBy(s => s).ToList();

        // 吸附到链上最近的真实行权价
        decimal snap(decimal val)
        {
            // With no strikes, the target is returned unchanged.
            if (realStrikes.Count == 0) return val;
            // OrderBy is stable over the ascending list, so a tie between two strikes resolves to
            // the lower one: strikes 100 and 110 with target 105 give 100.
            return realStrikes.OrderBy(s => Math.Abs(s - val)).First();
        }
        decimal snapFar(decimal val)
        {
            // Same rule as snap, restricted to far-month strikes.
            if (farStrikes.Count == 0) return val;
            return farStrikes.OrderBy(s => Math.Abs(s - val)).First();
        }

        // 虚值/远虚值按动态 step 吸附
        var otmCall = snap(atm + step * 0.5m);           // 半个 step
        var otmPut  = snap(atm - step * 0.5m);
        // Far-OTM targets sit 1.5 steps out: ATM 3000 and step 100 aim at 3150 and 2850 before
        // snapping.
        var fOtmCall = snap(atm + step * 1.5m);          // 1.5 个 step
        var fOtmPut  = snap(atm - step * 1.5m);

        // Calendar and diagonal ids cannot be built without a far chain and return no legs.
        if (strategyId is >= 11 and <= 16 && farChain == null) return new();

        // ── 横截面查询辅助 ──
        List<BacktestLeg>? singleLeg(char type, decimal strike, string dir)          // 单腿
        {
            // Returns null when the contract is not listed, which orEmpty turns into a skipped
            // entry.
            var c = FindContract(chain, type, strike);
            return c != null ? new() { MakeLeg(c, dir, mult) } : null;
        }
        List<BacktestLeg>? twoLegs(char t1, decimal s1, string d1, char t2, decimal s2, string d2)   // 双腿
        {
            // Both contracts must exist in the front chain or neither leg is returned.
            var c1 = FindContract(chain, t1, s1); var c2 = FindContract(chain, t2, s2);
            return c1 != null && c2 != null ? new() { MakeLeg(c1, d1, mult), MakeLeg(c2, d2, mult) } : null;
        }
        List<BacktestLeg>? calendarLegs(char t1, decimal s1, string d1, List<OptionContract>? ch2, char t2, decimal s2, string d2)
        {
            // The first leg comes from the front chain, the second from the far chain, giving the
            // two-expiry layouts.
            var c1 = FindContract(chain, t1, s1);
            var c2 = FindContract(ch2 ?? new(), t2, s2);
            return c1 != null && c2 != null ? new() { MakeLeg(c1, d1, mult), MakeLeg(c2, d2, mult) } : null;
        }
        List<BacktestLeg>? ratioLegs(char t1, decimal s1, string d1, char t2, decimal s2, string d2, int qty2)
        {
            // The first leg always has Qty 1 and the second carries qty2, giving the 1×2 ratios.
            var c1 = FindContract(chain, t1, s1); var c2 = FindContract(chain, t2, s2);
            return c1 != null && c2 != null ? new() { MakeLeg(c1, d1, mult, 1), MakeLeg(c2, d2, mult, qty2) } : null;
        }
        // Turns a missing-contract null into the empty list the caller treats as "skip this
        // entry".
        List<BacktestLeg> orEmpty(List<BacktestLeg>? legs) => legs ?? new();
        List<BacktestLeg>? multiLegs(List<(char Type, decimal Strike, string Dir)> specs)  // 任意腿
        {
            // All-or-nothing: one unlisted strike discards the whole layout. A repeated spec, such
            // as two ATM buys in a fly, becomes two separate legs of Qty 1.
            var result = new List<BacktestLeg>();
            foreach (var (type, strike, dir) in specs)
            {
                var c = FindContract(chain, type, strike);
                if (c == null) return null;
                result.Add(MakeLeg(c, dir, mult));
            }
            return result;
        }

        // Each id maps to one fixed layout built from atm, up, down and the snapped OTM strikes;
        // ids with no case return no legs.
        switch (strategyId)
        {
            case 1: return orEmpty(singleLeg('C', up, "BUY"));                              // 买认购
            case 2: return orEmpty(singleLeg('P', down, "BUY"));                            // 买认沽
            case 3:                                                                  // Covered Call（勾兑式）：多期货上卖虚值Call
            {
                var c = FindContract(chain, 'C', otmCall);
                if (c == null) return new();
                // The futures leg takes the options' default multiplier and Qty 1, so one future
                // is paired with one call.
                return new() { FuturesLeg(futSymbol, "BUY", mult), MakeLeg(c, "SELL", mult) };
            }
            case 4:                                                                  // Protective Call（勾兑式）：空期货上买平值Call
            {
                var c = FindContract(chain, 'C', atm);
                if (c == null) return new();
                return new() { FuturesLeg(futSymbol, "SELL", mult), MakeLeg(c, "BUY", mult) };
            }
            case 5: return orEmpty(singleLeg('P', down, "SELL"));                            // 卖认沽
            case 6: return orEmpty(singleLeg('C', up, "SELL"));                              // 卖认购
            case 7: return orEmpty(twoLegs('C', atm, "BUY", 'C', up, "SELL"));             // 牛市Call价差
            case 8: return orEmpty(twoLegs('C', atm, "SELL", 'C', up, "BUY"));            // 熊市Call价差
            case 9: return orEmpty(twoLegs('P', atm, "SELL", 'P', down, "BUY"));          // 牛市Put价差
            case 10: return orEmpty(twoLegs('P', atm, "BUY", 'P', down, "SELL"));         // 熊市Put价差
            case 11: return orEmpty(calendarLegs('C', atm, "SELL", farChain, 'C', snapFar(atm), "BUY")); // Calendar Call
            case 12: return orEmpty(calendarLegs('P', atm, "SELL", farChain, 'P', snapFar(atm), "BUY")); // Calendar Put
            case 13: return orEmpty(calendarLegs('C', atm, "BUY", farChain, 'C', snapFar(atm), "SELL"));  // 反向Calendar Call
            case 14: return orEmpty(calendarLegs('P', atm, "BUY", farChain, 'P', snapFar(atm), "SELL"));  // 反向Calendar Put
            case 15: return orEmpty(calendarLegs('C', atm, "SELL", farChain, 'C', snapFar(down), "BUY")); // Diagonal Call
            case 16: return orEmpty(calendarLegs('P', atm, "SELL", farChain, 'P', snapFar(up), "BUY"));   // Diagonal Put
            case 17:                                                                 // Collar（领式）：多期货+买虚值Put+卖虚值Call
            {
                // Collar needs both the put one step below and the call one step above ATM to be
                // listed.
                var p = FindContract(chain, 'P', down); var c = FindContract(chain, 'C', up);
                if (p == null || c == null) return new();
                return new() { FuturesLeg(futSymbol, "BUY", mult), MakeLeg(p, "BUY", mult), MakeLeg(c, "SELL", mult) };
            }
            case 18: return orEmpty(twoLegs('C', atm, "BUY", 'P', atm, "BUY"));           // Straddle
            case 19: return orEmpty(twoLegs('C', up, "BUY", 'P', down, "BUY"));           // Strangle
            case 20: return orEmpty(twoLegs('C', atm, "SELL", 'P', atm, "SELL"));         // Short Straddle
            case 21: return orEmpty(twoLegs('C', up, "SELL", 'P', down, "SELL"));         // Short Strangle
            case 22: return orEmpty(multiLegs(new() { ('P', otmPut, "BUY"), ('P', atm, "SELL"), ('C', atm, "SELL"), ('C', otmCall, "BUY") })); // Iron Condor
            case 23: return orEmpty(multiLegs(new() { ('P', fOtmPut, "BUY"), ('P', otmPut, "SELL"), ('C', otmCall, "SELL"), ('C', fOtmCall, "BUY") }));
            case 24: return orEmpty(multiLegs(new() { ('C', down, "SELL"), ('C', atm, "BUY"), ('C', atm, "BUY"), ('C', up, "SELL") })); // Call Fly
            case 25: return orEmpty(multiLegs(new() { ('P', up, "SELL"), ('P', atm, "BUY"), ('P', atm, "BUY"), ('P', down, "SELL") })); // Put Fly
            case 26: return orEmpty(ratioLegs('C', atm, "BUY", 'C', up, "SELL", 2));       // Call Ratio
            case 27: return orEmpty(ratioLegs('C', atm, "SELL", 'C', up, "BUY", 2));      // Call Ratio Back
            case 28: return orEmpty(ratioLegs('P', atm, "SELL", 'P', down, "BUY", 2));    // Put Ratio
            case 29: return orEmpty(ratioLegs('P', atm, "BUY", 'P', down, "SELL", 2));    // Put Ratio Back
            case 30: return orEmpty(ratioLegs('C', atm, "SELL", 'C', up, "BUY", 2));      // Call Ratio Spread
            case 31: return orEmpty(ratioLegs('P', atm, "SELL", 'P', down, "BUY", 2));    // Put Ratio Spread
            case 32: return orEmpty(multiLegs(new() { ('C', down, "BUY"), ('C', otmPut, "SELL"), ('C', otmCall, "SELL"), ('C', up, "BUY") })); // Broken Wing
            case 33: return orEmpty(multiLegs(new() { ('C', down, "SELL"), ('C', atm, "BUY"), ('C', atm, "BUY"), ('C', up, "SELL") }));
            case 34: return orEmpty(multiLegs(new() { ('P', up, "BUY"), ('P', otmCall, "SELL"), ('P', otmPut, "SELL"), ('P', down, "BUY") }));
            case 35: return orEmpty(multiLegs(new() { ('P', up, "SELL"), ('P', atm, "BUY"), ('P', atm, "BUY"), ('P', down, "SELL") }));
            case 36:
            // Ids 36 and 37 share this layout.
            case 37: return orEmpty(multiLegs(new() { ('C', atm, "BUY"), ('P', atm, "BUY"), ('P', down, "SELL"), ('C', up, "SELL") })); // Jade Lizard
            case 38:                                                                 // Straddle Pin (1/2 ATM)
            {
                var p = FindContract(chain, 'P', atm); var c = FindContract(chain, 'C', atm);
                if (p == null || c == null) return new();
                // One ATM put and two ATM calls, all bought.
                return new() { MakeLeg(p, "BUY", mult, 1), MakeLeg(c, "BUY", mult, 2) };
            }
            case 39:                                                                 // Straddle Pin (2/1)
            {
                var p = FindContract(chain, 'P', atm); var c = FindContract(chain, 'C', atm);
                if (p == null || c == null) return new();
                // Two ATM puts and one ATM call, all bought.
                return new() { MakeLeg(p, "BUY", mult, 2), MakeLeg(c, "BUY", mult, 1) };
            }
            case 40: return orEmpty(twoLegs('C', atm, "BUY", 'P', atm, "SELL"));          // Synthetic Long
            case 41: return orEmpty(twoLegs('C', atm, "SELL", 'P', atm, "BUY"));          // Synthetic Short
            case 42: return orEmpty(twoLegs('P', otmPut, "SELL", 'C', otmCall, "BUY"));  // Risk Reversal
            case 43: return orEmpty(twoLegs('C', otmCall, "SELL", 'P', otmPut, "BUY"));  // Risk Reversal (inv)
            case 44: return orEmpty(ratioLegs('C', atm, "BUY", 'C', up, "SELL", 2));      // Call Backspread
            case 45: return orEmpty(ratioLegs('P', atm, "BUY", 'P', down, "SELL", 2));    // Put Backspread
            // Unknown ids produce no legs, so every candidate is skipped for them.
            default: return new();
        }
    }

    /// <summary>
    /// The contract's own multiplier is used when positive, otherwise the default passed in; Qty is
    /// 1.
    /// </summary>
    static BacktestLeg MakeLeg(OptionContract c, string direction, int defaultMult) => new()
    {
        Symbol = c.Symbol, OptionType = c.OptionType, Strike = c.StrikePrice,
        Expiry = c.ExpiryDate, Multiplier = c.Multiplier > 0 ? c.Multiplier : defaultMult,
        Direction = direction, Qty = 1,
    };

    /// <summary>期权腿 带数量（1×2 / 2×1 等比宽跨用）</summary>
    static BacktestLeg MakeLeg(OptionContract c, string direction, int defaultMult, int qty) => new()
    {
        Symbol = c.Symbol, OptionType = c.OptionType, Strike = c.StrikePrice,
        Expiry = c.ExpiryDate, Multiplier = c.Multiplier > 0 ? c.Multiplier : defaultMult,
        Direction = direction, Qty = qty,
    };

    /// <summary>勾兑式期货腿："持有/空出"标的。P&amp;L公式: price × mult × qty × direction</summary>
    static BacktestLeg FuturesLeg(string futSymbol, string direction, int mult) => new()
    {
        Symbol = futSymbol, OptionType = 'F', Strike = 0, Expiry = null,
        Multiplier = mult, Direction = direction, Qty = 1,
    };

    /// <summary>
    /// The contract's type is upper-cased before comparing, so the given type must be 'C' or 'P' in
    /// upper case. Strikes match within 0.001, and the first match in chain order wins.
    /// </summary>
    static OptionContract? FindContract(List<OptionContract> chain, char optionType, decimal strike)
    {
        return chain.FirstOrDefault(c =>
            char.ToUpperInvariant(c.OptionType) == optionType &&
            Math.Abs(c.StrikePrice - strike) < 0.001m);
    }

    /// <summary>ATM 行权价 + 真实的行权价档差。
    /// 档差从链上行权价的相邻间距推断 —— 不同品种档差不同（玉米 10、螺纹 50、豆粕 100）。</summary>
    static (decimal AtmStrike, decimal Step) FindATMStrike(List<OptionContract> chain, decimal underlying)
    {
        // Distinct strikes in ascending order; the gap scan below relies on this order.
        var strikes = chain.Select(c => c.StrikePrice).Distinct().OrderBy(s => s).ToList();
        // An empty chain gives the underlying itself as ATM and a step of 200.
        if (strikes.Count == 0) return (underlying, 200m);
        // Nearest listed strike to the underlying; on a tie the lower strike wins because the list
        // is ascending and OrderBy is stable.
        var atm = strikes.OrderBy(s => Math.Abs(s - underlying)).First();

        // 档差 = 链上相邻行权价中出现最多的正间距
        var step = 200m;
        // With a single strike there are no gaps, and the step stays 200.
        if (strikes.Count >= 2)
        {
            var diffs = new List<decimal>();
            // Only the gaps between the lowest 50 strikes are considered.
            for (var i = 1; i < Math.Min(strikes.Count, 50); i++)
            {
                var d = strikes[i] - strikes[i - 1];
                if (d > 0) diffs.Add(d);
            }
            if (diffs.Count > 0)
            {
                // Most frequent gap. GroupBy keeps first-seen order and OrderByDescending is
                // stable, so among equally frequent gaps the one seen first among the lowest
                // strikes wins.
                step = diffs.GroupBy(d => d)
                    .OrderByDescending(g => g.Count())
                    .First().Key;
                // 档差合理性校正：必须是 1/2/5/10/20/25/50/100/200/500/1000/... 之类的整数
                var norms = new[] { 1m, 2m, 5m, 10m, 20m, 25m, 50m, 100m, 200m, 500m, 1000m, 2000m, 5000m, 10000m };
                // Snaps the gap to the nearest standard size: a gap of 30 becomes 25 (distance 5)
                // rather than 20 (distance 10); an exact tie picks the earlier array entry.
                step = norms.OrderBy(n => Math.Abs(n - step)).First();
            }
        }
        return (atm, step);
    }

    /// <summary>
    /// Walks the future's bars from entry and returns one trade with P&amp;L after costs. Marks are
    /// computed per set of legs and scaled by volume.
    /// </summary>
    static OptionsBacktestTrade SimulateTrade(
        OptionsBacktestConfig config,
        List<BacktestLeg> legs,
        List<FuturesDailyQuote> futQuotes,
        int entryIdx,
        DateTime expiryDate,
        decimal entryNetPremium,
        int volume,
        decimal slippageTotal,
        decimal commissionTotal)
    {
        var entryDate = futQuotes[entryIdx].TradeDate.Date;
        var entryUnderlying = GetFuturesPrice(futQuotes[entryIdx]);
        // Built once so daily marking is a dictionary lookup per leg rather than a list scan.
        var quoteIndex = IndexOptionQuotes(legs);
        var legSymbols = string.Join(", ", legs.Select(l => l.Symbol));

        // A futures leg has no expiry and counts as the group expiry, so a calendar position is
        // held until its latest leg expires.
        var lastLegExpiry = legs.Max(l => l.Expiry ?? expiryDate).Date;
        var exitDate = (DateTime?)null;
        decimal exitMarkValue = 0;
        decimal exitUnderlying = entryUnderlying;
        string exitReason = "";
        var expirySettled = false;

        // The loop includes the entry bar itself, so any exit rule can fire on the entry day.
        for (var j = entryIdx; j < futQuotes.Count; j++)
        {
            var curDate = futQuotes[j].TradeDate.Date;
            var curUnderlying = GetFuturesPrice(futQuotes[j]);
            // Bars without a price are skipped, and exitUnderlying keeps the last usable price.
            if (curUnderlying <= 0) continue;
            exitUnderlying = curUnderlying;

            // On or after the last expiry, every leg settles at intrinsic value. For a futures leg
            // that value is the underlying price itself.
            if (curDate >= lastLegExpiry)
            {
                exitDate = curDate;
                exitMarkValue = 0;
                foreach (var leg in legs)
                    exitMarkValue += IntrinsicValue(leg, curUnderlying) * leg.Multiplier * leg.Qty * (leg.Direction == "BUY" ? 1 : -1);
                exitReason = "expiry_settle";
                expirySettled = true;
                break;
            }

            // MaxHoldingDays counts bars, not calendar days, and 0 disables it: a limit of 5 exits
            // on the sixth bar, where j - entryIdx is 5.
            if (config.MaxHoldingDays > 0 && (j - entryIdx) >= config.MaxHoldingDays)
            {
                exitDate = curDate;
                exitMarkValue = MarkValue(legs, quoteIndex, curDate, curUnderlying);
                exitReason = "max_holding";
                break;
            }

            var unrealized = MarkValue(legs, quoteIndex, curDate, curUnderlying);
            // Same formula as the final P&L, so stop-loss and take-profit act on the figure the
            // trade would report.
            var unrealizedNet = unrealized * volume - entryNetPremium * volume - commissionTotal - slippageTotal;
            // Floored at 1 so a near-zero net premium cannot cause division by zero or extreme
            // percentages.
            var denom = Math.Max(Math.Abs(entryNetPremium), 1m);
            // Example: entry premium -2000 (a credit), volume 2 and unrealizedNet -1000 give -1000
            // / (2000 × 2) × 100 = -25%.
            var returnPct = unrealizedNet / (denom * volume) * 100;

            // Stop-loss and take-profit apply only in the "exit_rules" mode; other modes exit only
            // at expiry, the holding limit or the end of data.
            var useExitRules = config.HoldingMode == "exit_rules";
            // StopLossPct and TakeProfitPct are fractions: 0.5 means exit at -50%. The stop is
            // checked first, so it wins if both thresholds are crossed on one bar.
            if (useExitRules && returnPct <= -(config.StopLossPct * 100))
            {
                exitDate = curDate; exitMarkValue = unrealized; exitReason = "stop_loss"; break;
            }
            if (useExitRules && returnPct >= config.TakeProfitPct * 100)
            {
                exitDate = curDate; exitMarkValue = unrealized; exitReason = "take_profit"; break;
            }
        }

        // No rule fired before the data ran out, so the position is marked on the last bar, even
        // one without a usable price.
        if (exitDate == null)
        {
            var lastQ = futQuotes[futQuotes.Count - 1];
            exitDate = lastQ.TradeDate.Date;
            exitMarkValue = MarkValue(legs, quoteIndex, exitDate.Value, GetFuturesPrice(lastQ));
            exitReason = "end_of_data";
        }

        // Marks are for one set of legs; the position holds volume sets.
        exitMarkValue *= volume;
        // Dividing back by volume gives the per-set mark again, reported as the exit premium.
        var exitPremium = exitMarkValue / Math.Max(volume, 1);
        var pnlRaw = exitMarkValue - entryNetPremium * volume - commissionTotal - slippageTotal;
        var denomFinal = Math.Max(Math.Abs(entryNetPremium), 1m);
        // Percentage uses the same floored denominator as the exit rules.
        var pnlPct = pnlRaw / (denomFinal * Math.Max(volume, 1)) * 100;

        // Volume and LotCount both carry the number of leg sets.
        return new OptionsBacktestTrade
        {
            EntryTime = entryDate, ExitTime = exitDate,
            Direction = GetStrategyDirection(config.StrategyId),
            EntryPrice = entryNetPremium, ExitPrice = exitPremium,
            Volume = volume, LotCount = volume,
            PnL = pnlRaw, PnLPercent = pnlPct,
            StrategyName = GetStrategyTemplate(config.StrategyId).Name,
            StrategyCategory = GetStrategyTemplate(config.StrategyId).Category,
            ExitReason = exitReason,
            EntryPremium = entryNetPremium, ExitPremium = exitPremium,
            EntryUnderlying = entryUnderlying, ExitUnderlying = exitUnderlying,
            LegSymbols = legSymbols,
            LegsDisplay = string.Join(" + ", legs.Select(l => l.Display)),
            Note = expirySettled
                ? $"持有至到期结算（净权利金 {entryNetPremium:F2} → {exitPremium:F2}）"
                : $"提前退出（{exitReason}，净权利金 {entryNetPremium:F2} → {exitPremium:F2}）",
        };
    }

    /// <summary>
    /// Signed value of one set of legs on a date: futures legs at the underlying, expired options
    /// at intrinsic, and others at their quote. Without a quote, an option is priced by Black using
    /// its stored IV, or the fallback when IV is not positive.
    /// </summary>
    static decimal MarkValue(List<BacktestLeg> legs, Dictionary<string, Dictionary<DateTime, decimal?>> quoteIndex, DateTime date, decimal underlying)
    {
        decimal total = 0;
        foreach (var leg in legs)
        {
            if (leg.OptionType == 'F')
            {
                total += underlying * leg.Multiplier * leg.Qty * (leg.Direction == "BUY" ? 1 : -1);
                continue;
            }
            if (leg.Expiry.HasValue && date >= leg.Expiry.Value.Date)
            {
                total += IntrinsicValue(leg, underlying) * leg.Multiplier * leg.Qty * (leg.Direction == "BUY" ? 1 : -1);
                continue;
            }
            var q = GetOptionQuote(quoteIndex, leg.Symbol, date);
            if (q == null)
            {
                // Time to expiry is floored at 0.0001 years, matching the entry pricing.
                var days = Math.Max((leg.Expiry!.Value - date).TotalDays / 365.0, 0.0001);
                q = (decimal)OptionPricingService.BlackPrice(
                    leg.OptionType.ToString().ToLowerInvariant(),
                    (double)underlying, (double)leg.Strike, days, RiskFreeRate,
                    leg.IV > 0 ? leg.IV : FallbackSigma);
            }
            total += q.Value * leg.Multiplier * leg.Qty * (leg.Direction == "BUY" ? 1 : -1);
        }
        return total;
    }

    /// <summary>
    /// Any type other than 'F' or 'C' is valued as a put.
    /// </summary>
    static decimal IntrinsicValue(BacktestLeg leg, decimal underlying)
    {
        if (leg.OptionType == 'F') return underlying;
        return leg.OptionType == 'C'
            ? Math.Max(underlying - leg.Strike, 0)
            : Math.Max(leg.Strike - underlying, 0);
    }

    /// <summary>
    /// An id absent from OptionsStrategy.All gets a minimal template with a generic name and
    /// description.
    /// </summary>
    static BacktestStrategyTemplate GetStrategyTemplate(int strategyId)
    {
        var s = OptionsStrategy.All.FirstOrDefault(x => x.Id == strategyId);
        if (s != null) return MapTemplate(s);
        return new()
        {
            Id = strategyId,
            Name = $"策略{strategyId}",
            Description = "期权组合策略",
        };
    }

    /// <summary>
    /// An id absent from OptionsStrategy.All is labelled neutral.
    /// </summary>
    static string GetStrategyDirection(int strategyId)
    {
        var s = OptionsStrategy.All.FirstOrDefault(x => x.Id == strategyId);
        return s == null ? "震荡" : DeriveDirection(s);
    }

    /// <summary>
    /// "none" gives one entry at StartDate, "monthly" steps one month, and any other value steps
    /// seven days. AddMonths clamps to month end, so a start on the 31st moves to the 28th or 29th
    /// after February and keeps that day.
    /// </summary>
    static List<DateTime> BuildEntryDates(OptionsBacktestConfig config)
    {
        var dates = new List<DateTime>();
        if (config.EntryFrequency == "none")
        {
            dates.Add(config.StartDate.Date);
            return dates;
        }

        var current = config.StartDate.Date;
        var end = config.EndDate.Date;
        while (current <= end)
        {
            if (config.EntryFrequency == "monthly")
            {
                dates.Add(current);
                current = current.AddMonths(1).Date;
            }
            else
            {
                dates.Add(current);
                current = current.AddDays(7).Date;
            }
        }
        return dates;
    }

    /// <summary>
    /// Returns the earliest group at least MinDaysToExpiry after entry; groups must already be
    /// sorted by expiry.
    /// </summary>
    static IGrouping<DateTime, OptionContract>? PickExpiry(
        IReadOnlyList<IGrouping<DateTime, OptionContract>> groups, DateTime entryDate,
        OptionsBacktestConfig config)
    {
        var minExpiry = entryDate.AddDays(config.MinDaysToExpiry).Date;
        return groups.FirstOrDefault(g => g.Key.Date >= minExpiry);
    }

    /// <summary>取近月 + （若需要）远月两个到期组，用于横截面跨月选腿。</summary>
    static (IGrouping<DateTime, OptionContract>? FrontGroup, IGrouping<DateTime, OptionContract>? FarGroup)
        PickExpiries(IReadOnlyList<IGrouping<DateTime, OptionContract>> groups, DateTime entryDate,
            OptionsBacktestConfig config, bool needsFarMonth)
    {
        // Groups are re-sorted here, so the caller's order does not matter.
        var minExpiry = entryDate.AddDays(config.MinDaysToExpiry).Date;
        var candidates = groups
            .Where(g => g.Key.Date >= minExpiry)
            .OrderBy(g => g.Key)
            .ToList();
        // No expiry far enough out means no front group and no trade.
        if (candidates.Count == 0) return (null, null);

        // The front group is the nearest qualifying expiry and the far group the next one.
        var front = candidates[0];
        IGrouping<DateTime, OptionContract>? far = null;
        // When a far month is needed but only one expiry qualifies, both are returned as null so
        // the candidate is skipped.
        if (needsFarMonth && candidates.Count >= 2)
            far = candidates[1];
        else if (needsFarMonth)
            return (null, null);

        return (front, far);
    }

    /// <summary>加载该品种的全部期货合约月份标识</summary>
    async Task<List<string>> LoadFuturesContractSymbolsAsync(string exchangeId, string productId)
    {
        try
        {
            // Expired contracts are included so historical months can still be matched.
            var symbols = await _dataService.GetFuturesContractMonthsByProductAsync(exchangeId, productId, showExpired: true);
            // An empty result or a failed load yields an empty list. FindFuturesSymbolForMonth
            // then returns null and every index-option entry is skipped.
            if (symbols.Count > 0) return symbols;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a backtest of letter-coded underlyings can
            // still run.
            _logger.LogWarning(ex, $"加载期货合约月份失败: {ex.Message}");
        }

        return new List<string>();
    }

    static string? FindFuturesSymbolForMonth(IReadOnlyList<string> symbols, DateTime expiry)
    {
        // With no contract list, no month can be matched.
        if (symbols.Count == 0) return null;
        // Matches a four-digit year-month token, two digits each, inside the symbol. When nothing
        // matches, there is no future for the month and the date is skipped.
        var monthToken = expiry.ToString("yyMM");
        // The first symbol containing the token wins, compared without regard to case.
        foreach (var symbol in symbols)
        {
            if (symbol.Contains(monthToken, StringComparison.OrdinalIgnoreCase))
                return symbol;
        }

        return null;
    }

    /// <summary>加载组合里每条期权腿自身的日线序列。</summary>
    async Task<Dictionary<string, List<OptionDailyQuote>>> LoadLegQuotesAsync(
        IReadOnlyList<BacktestLeg> legs, DateTime start, DateTime end)
    {
        // Case-insensitive keys, matching the lookups made by symbol elsewhere.
        var result = new Dictionary<string, List<OptionDailyQuote>>(StringComparer.OrdinalIgnoreCase);
        foreach (var leg in legs.Where(l => l.OptionType != 'F'))
        {
            // A symbol used by several legs is fetched once.
            if (!result.ContainsKey(leg.Symbol))
            {
                try
                {
                    result[leg.Symbol] = await _dataService.GetOptionDailyQuotesAsync(leg.Symbol, start, end);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"期权日线加载失败 {leg.Symbol}: {ex.Message}");
                    // A failed load leaves an empty series, so the leg is priced by Black on every
                    // day.
                    result[leg.Symbol] = new List<OptionDailyQuote>();
                }
            }
        }
        return result;
    }

    /// <summary>组合内每条期权腿各自的 date → 结算价可查表。</summary>
    static Dictionary<string, Dictionary<DateTime, decimal?>> IndexOptionQuotes(IReadOnlyList<BacktestLeg> legs)
    {
        // Keys are compared without case. Dates with several quotes keep the first, and a leg with
        // no series gets an empty map.
        return legs.Where(l => l.OptionType != 'F').ToDictionary(
            l => l.Symbol,
            l => l.Quotes?.GroupBy(q => q.TradeDate.Date)
                .ToDictionary(g => g.Key, g => GetOptionQuoteValue(g.First()))
                ?? new Dictionary<DateTime, decimal?>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Close is preferred; settlement is used only when close is null.
    /// </summary>
    static decimal? GetOptionQuoteValue(OptionDailyQuote q) => q.Close ?? q.Settlement;

    /// <summary>
    /// Linear scan of the raw series, used only at entry before the date index exists.
    /// </summary>
    static decimal? GetOptionQuote(Dictionary<string, List<OptionDailyQuote>> quotes, string symbol, DateTime date)
    {
        if (quotes.TryGetValue(symbol, out var list))
        {
            var q = list.FirstOrDefault(x => x.TradeDate.Date == date.Date);
            if (q != null) return GetOptionQuoteValue(q);
        }
        return null;
    }

    /// <summary>
    /// A date present with a null price also returns null, which sends MarkValue to Black pricing.
    /// </summary>
    static decimal? GetOptionQuote(Dictionary<string, Dictionary<DateTime, decimal?>> quoteIndex, string symbol, DateTime date)
    {
        return quoteIndex.TryGetValue(symbol, out var byDate) && byDate.TryGetValue(date.Date, out var q) ? q : null;
    }

    /// <summary>
    /// Returns 0 when both close and settlement are null; callers treat a non-positive price as
    /// unusable.
    /// </summary>
    static decimal GetFuturesPrice(FuturesDailyQuote q) => q.Close ?? q.Settlement ?? 0m;

    /// <summary>
    /// A positive configured Volume is used as given. Otherwise lots = floor(capital × fraction /
    /// (largest multiplier × underlying)), at least 1: capital 1,000,000, fraction 0.1, multiplier
    /// 10 and underlying 4000 give floor(2.5) = 2.
    /// </summary>
    static int ResolveVolume(OptionsBacktestConfig config, IReadOnlyList<BacktestLeg> legs, decimal underlying)
    {
        if (config.Volume > 0) return config.Volume;
        var maxMult = legs.Max(l => l.Multiplier);
        // Both the notional and the result are floored at 1, so a tiny notional cannot divide by
        // zero and the lot count never falls below one.
        var lots = (int)Math.Floor(Math.Max((config.InitialCapital * config.PositionSizeFraction) / Math.Max((decimal)maxMult * underlying, 1m), 1m));
        return Math.Max(lots, 1);
    }

    /// <summary>
    /// Statistics are rebuilt from result.OptionsTrades. executedTrades only decides whether the
    /// no-signal note is written.
    /// </summary>
    void FinalizeResult(OptionsBacktestResult result, OptionsBacktestConfig config, int executedTrades)
    {
        // 从权威列表重建方案层级统计
        var optTrades = result.OptionsTrades;
        result.ExpirySettledCount = optTrades.Count(t => t.ExitReason == "expiry_settle");
        // The four early-exit reasons set by SimulateTrade are counted together.
        result.EarlyExitCount = optTrades.Count(t =>
            t.ExitReason is "stop_loss" or "take_profit" or "max_holding" or "end_of_data");
        // Credits count as collected premium: an entry premium of -1500 with 2 lots adds 3000, and
        // debits subtract.
        result.NetPremiumCollected = optTrades.Sum(t => -t.EntryPremium * t.LotCount);
        // With no trades these extremes are 0 rather than throwing.
        result.MaxSingleTradeLoss = optTrades.Count > 0 ? optTrades.Min(t => t.PnL) : 0;
        result.BestTrade = optTrades.Count > 0 ? optTrades.Max(t => t.PnL) : 0;
        result.WorstTrade = result.MaxSingleTradeLoss;

        // An earlier note, such as the missing-chain message, is kept.
        if (executedTrades == 0 && string.IsNullOrEmpty(result.Note))
            result.Note = "回测区间内没有满足条件的开仓信号（请检查数据范围或提前建仓参数）";

        // FinalCapital is read from TotalPnL after these two shared routines have run on the
        // result.
        StrategyBacktestService.ComputeMetrics(result, result.Config);
        StrategyBacktestService.ComputeAdvancedMetrics(result);
        result.FinalCapital = config.InitialCapital + result.TotalPnL;
    }

    /// <summary>
    /// Mutable state of one leg, filled across building, quote loading and entry pricing, then read
    /// during simulation.
    /// </summary>
    private class BacktestLeg
    {
        public string Symbol { get; set; } = "";
        /// <summary>
        /// 'C' or 'P' from the chain, or 'F' for a futures leg.
        /// </summary>
        public char OptionType { get; set; }
        public decimal Strike { get; set; }
        public DateTime? Expiry { get; set; }
        public int Multiplier { get; set; } = 1;
        public string Direction { get; set; } = "BUY";
        public int Qty { get; set; } = 1;
        /// <summary>
        /// Slippage-adjusted entry price; for a futures leg, the underlying price at entry.
        /// </summary>
        public decimal EntryPrice { get; set; }
        /// <summary>
        /// The default is FallbackSigma, so a leg that was never priced still gets a usable
        /// volatility.
        /// </summary>
        public double IV { get; set; } = FallbackSigma;
        /// <summary>
        /// Daily series of this leg's own option; null for futures legs and for legs whose symbol
        /// had no loaded entry.
        /// </summary>
        public List<OptionDailyQuote>? Quotes { get; set; }

        /// <summary>
        /// Futures legs show as a held underlying; option legs show side, type and strike to two
        /// decimals.
        /// </summary>
        public string Display => OptionType == 'F'
            ? $"持有标的({Symbol})"
            : $"{(Direction == "BUY" ? "买" : "卖")}{(OptionType == 'C' ? "Call" : "Put")}@{Strike:F2}";
    }
}

/*
 * Runs daily-bar backtests for futures products. RunBacktestAsync loads the quotes and sorts them
 * by date, then writes the per-symbol fee and multiplier from the contract parameter service into
 * the caller's config. It then picks one of the signal loops by StrategyName and fills drawdown,
 * Sharpe and the advanced statistics from the closed trades. Each loop holds at most one position,
 * sizes it from running capital, and closes it through shared helpers that work out money PnL,
 * commission and returned capital. A separate pair path joins two products by trade date and
 * trades the z-score of their spread. Grid optimization and walk-forward call RunBacktestAsync
 * again and again with new configs built from the caller's.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// The only instance state is the three injected services; every run keeps its capital, position
/// and indicator lists in locals, so runs share nothing with each other.
/// </summary>
public class StrategyBacktestService : IStrategyBacktestService
{
    /// <summary>
    /// Source of daily quotes for the single-product, pair and walk-forward paths; each call is
    /// bounded by the config's start and end dates.
    /// </summary>
    private readonly IFuturesDataService _dataService;
    private readonly ISpreadAnalysisService _spreadService;
    /// <summary>
    /// Per-symbol fee profile and contract multiplier, read once per RunBacktestAsync call.
    /// </summary>
    private readonly IContractParamService _contractParamService;

    public StrategyBacktestService(IFuturesDataService dataService, ISpreadAnalysisService spreadService, IContractParamService contractParamService)
    {
        _dataService = dataService;
        _spreadService = spreadService;
        _contractParamService = contractParamService;
    }

    /// <summary>
    /// Builds a new list on every call. Ids 1 to 20 are fixed, and SignalType holds the names
    /// RunBacktestAsync switches on. The multi-factor loop reads config.StrategyId and
    /// config.MultiFactorThreshold rather than the strategyId and threshold entries in Parameters,
    /// so a caller must copy those values across itself.
    /// </summary>
    public Task<List<BacktestStrategyTemplate>> GetStrategyTemplatesAsync()
    {
        var templates = new List<BacktestStrategyTemplate>
        {
            new()
            {
                // Parameter values are stored as boxed int, double or string. Param converts them
                // with Convert.ChangeType to the type of the fallback it is given, so "fast" = 5
                // comes back as an int.
                Id = 1, Name = "MA Crossover (5,20)",
                Description = "短期均线上穿长期均线买入，下穿卖出",
                SignalType = "ma_crossover",
                Parameters = new() { ["fast"] = 5, ["slow"] = 20 }
            },
            new()
            {
                Id = 2, Name = "MA Crossover (10,30)",
                Description = "10日均线上穿30日均线买入，下穿卖出（趋势跟踪）",
                SignalType = "ma_crossover",
                Parameters = new() { ["fast"] = 10, ["slow"] = 30 }
            },
            new()
            {
                Id = 3, Name = "RSI 超买超卖 (14)",
                Description = "RSI低于30超卖买入，高于70超买卖出",
                SignalType = "rsi",
                Parameters = new() { ["period"] = 14, ["oversold"] = 30, ["overbought"] = 70 }
            },
            new()
            {
                Id = 4, Name = "MACD 信号线交叉 (12,26,9)",
                Description = "MACD线上穿信号线买入，下穿卖出",
                SignalType = "macd",
                Parameters = new() { ["fast"] = 12, ["slow"] = 26, ["signal"] = 9 }
            },
            new()
            {
                Id = 5, Name = "Bollinger Band 回归",
                Description = "价格触及下轨买入，触及上轨卖出",
                SignalType = "bollinger",
                Parameters = new() { ["period"] = 20, ["stddev"] = 2.0 }
            },
            new()
            {
                Id = 6, Name = "QF Score (多因子综合)",
                Description = "基于12个期货策略模板+7维度评分引擎的综合回测（含动态止损/止盈）",
                SignalType = "multi_factor",
                Parameters = new() { ["threshold"] = 7.0 }
            },
            new()
            {
                Id = 7, Name = "趋势跟踪-多头",
                Description = "Backwardation + 多头席位增仓 + 仓单减少共振做多",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "趋势跟踪", ["direction"] = "long", ["strategyId"] = 1 }
            },
            new()
            {
                Id = 8, Name = "趋势跟踪-空头",
                Description = "Contango + 空头席位增仓 + 仓单增加共振做空",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "趋势跟踪", ["direction"] = "short", ["strategyId"] = 2 }
            },
            new()
            {
                Id = 9, Name = "趋势跟踪-顺势加仓",
                Description = "趋势确认后金字塔加仓法分批入场",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "趋势跟踪", ["direction"] = "both", ["strategyId"] = 3 }
            },
            new()
            {
                Id = 10, Name = "反转交易-做多",
                Description = "价差Z<-2 + 多头持仓集中度>50% + 仓单减少逆势做多",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "反转交易", ["direction"] = "long", ["strategyId"] = 4 }
            },
            new()
            {
                Id = 11, Name = "反转交易-做空",
                Description = "价差Z>2 + 空头持仓集中度>50% + 仓单增加逆势做空",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "反转交易", ["direction"] = "short", ["strategyId"] = 5 }
            },
            new()
            {
                Id = 12, Name = "波段交易-区间低吸",
                Description = "正GEX集中区下方 + 基差正 + PCR偏多时低吸做多",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "波段交易", ["direction"] = "long", ["strategyId"] = 6 }
            },
            new()
            {
                Id = 13, Name = "波段交易-区间高抛",
                Description = "负GEX集中区上方 + 基差负 + PCR偏空时高抛做空",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "波段交易", ["direction"] = "short", ["strategyId"] = 7 }
            },
            new()
            {
                Id = 14, Name = "分批建仓-多头",
                Description = "30%底仓+回调2%加30%+再跌2%加40%，止损成本-3%",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "分批建仓", ["direction"] = "long", ["strategyId"] = 8 }
            },
            new()
            {
                Id = 15, Name = "分批建仓-空头",
                Description = "30%底仓+反弹2%加30%+再涨2%加40%，止损成本+3%",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "分批建仓", ["direction"] = "short", ["strategyId"] = 9 }
            },
            new()
            {
                Id = 16, Name = "跨期套利",
                Description = "期限结构极端时做价差回归统计套利",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "套利", ["direction"] = "pair", ["strategyId"] = 10 }
            },
            new()
            {
                Id = 17, Name = "事件驱动-做多",
                Description = "USDA/OPEC+/FOMC前布局做多，事件后了结",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "事件驱动", ["direction"] = "long", ["strategyId"] = 11 }
            },
            new()
            {
                Id = 18, Name = "事件驱动-做空",
                Description = "宏观事件前市场过度乐观时布局做空",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "事件驱动", ["direction"] = "short", ["strategyId"] = 12 }
            },
            new()
            {
                Id = 19, Name = "跨品种套利-做多价差",
                Description = "Z<-2时做多价差(买A卖B)等待均值回归",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "套利", ["direction"] = "spread_long", ["strategyId"] = 13 }
            },
            new()
            {
                Id = 20, Name = "跨品种套利-做空价差",
                Description = "Z>2时做空价差(卖A买B)等待均值回归",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = "套利", ["direction"] = "spread_short", ["strategyId"] = 14 }
            }
        };

        // Custom variants are numbered straight after the last built-in Id, so they get 21, 22 and
        // so on in CustomVariants order. A variant's template Id shifts if that list changes order
        // or size.
        int nextId = 21;
        foreach (var custom in FuturesStrategy.CustomVariants)
        {
            // The description looks up the source strategy by SourceId in FuturesStrategy.All and
            // uses the literal fallback text when no strategy matches. The strategyId stored here
            // is the variant's own Id, not its source's.
            templates.Add(new()
            {
                Id = nextId++,
                Name = $"✏️ {custom.Name}",
                Description = $"自定义策略变体（基于: {FuturesStrategy.All.FirstOrDefault(s => s.Id == custom.SourceId)?.Name ?? "未知"}）",
                SignalType = "futures_strategy",
                Parameters = new() { ["category"] = custom.Category, ["direction"] = "custom", ["strategyId"] = custom.Id }
            });
        }

        // Nothing here awaits, so the list is wrapped in an already completed task.
        return Task.FromResult(templates);
    }

    /// <summary>
    /// Always returns a result. On missing data or any exception it returns whatever was filled in
    /// so far, with no trades or metrics, and writes only a trace line. It also overwrites
    /// config.FeeConfig and config.Multiplier on the object the caller passed in.
    /// </summary>
    public async Task<BacktestResult> RunBacktestAsync(BacktestConfig config)
    {
        var result = new BacktestResult
        {
            Config = config,
            RunTime = DateTime.Now
        };

        try
        {
            string symbol = config.ProductId;

            // 获取日线数据
            var quotes = await _dataService.GetDailyQuotesAsync(symbol, config.StartDate, config.EndDate);
            // With no quotes the method returns before any strategy or metric runs, so every
            // signal loop below can assume at least one bar exists.
            if (quotes.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine($"[Backtest] No daily quotes for {symbol}");
                return result;
            }

            // Every indicator below works by list position and compares bar i with bar i − 1, so
            // the quotes must be in ascending date order.
            quotes = quotes.OrderBy(q => q.TradeDate).ToList();

            // 从数据库读取手续费/合约乘数
            try
            {
                // The fee profile is replaced only when the service returns one. Otherwise the
                // caller's FeeConfig stays, and CalcRoundTripCommission falls back to
                // CommissionRate if that is null or empty.
                var feeOverride = await _contractParamService.GetFeeAsync(symbol);
                if (feeOverride != null)
                    config.FeeConfig = feeOverride;
                // PnL, fees and the capital taken back are in money: price × lots × multiplier.
                config.Multiplier = await _contractParamService.GetMultiplierAsync(symbol);
            }
            catch (Exception ex)
            {
                // If the multiplier call throws after the fee call succeeded, the new fee profile
                // stays in place while Multiplier keeps the caller's value.
                System.Diagnostics.Trace.WriteLine($"[Backtest] 读取 {symbol} 手续费配置失败，回退 CommissionRate: {ex.Message}");
            }

            // 根据策略类型运行
            switch (config.StrategyName)
            {
                // An empty StrategyName and any unknown name both run the MA crossover, so a
                // misspelt name still gives a result.
                case "ma_crossover" or "":
                    result.Trades = ApplyMaCrossover(quotes, config, result);
                    break;
                case "rsi":
                    result.Trades = ApplyRsi(quotes, config, result);
                    break;
                case "macd":
                    result.Trades = ApplyMacd(quotes, config, result);
                    break;
                case "bollinger":
                    result.Trades = ApplyBollinger(quotes, config, result);
                    break;
                case "multi_factor":
                    result.Trades = ApplyMultiFactorEnhanced(quotes, config, result);
                    break;
                // Both multi-factor names run the same loop. The difference comes from
                // config.StrategyId: a positive Id scores that one strategy, and otherwise every
                // bar picks the best-scoring strategy.
                case "futures_strategy":
                    result.Trades = ApplyMultiFactorEnhanced(quotes, config, result);
                    break;
                default:
                    result.Trades = ApplyMaCrossover(quotes, config, result);
                    break;
            }

            // ComputeMetrics must run first, because ComputeAdvancedMetrics reads the MaxDrawdown
            // it writes when working out the Calmar ratio.
            ComputeMetrics(result, config);
            ComputeAdvancedMetrics(result);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[Backtest] Error: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Forwards config unchanged to RunBacktestAsync; which strategy runs depends only on
    /// config.StrategyName and config.StrategyId.
    /// </summary>
    public async Task<BacktestResult> RunSavedStrategyBacktestAsync(int strategyId, BacktestConfig config)
    {
        return await RunBacktestAsync(config);
    }

    // ===== 策略实现 =====

    private static List<BacktestTrade> ApplyMaCrossover(
        List<FuturesDailyQuote> quotes, BacktestConfig config, BacktestResult result)
    {
        // The template keys "fast" and "slow" override the defaults 5 and 20 when present in
        // config.Parameters.
        int fast = Param(config, "fast", 5), slow = Param(config, "slow", 20);
        // A missing close becomes 0 here, so it shows up in the averages as a zero price.
        var closes = quotes.Select(q => q.Close ?? 0m).ToList();
        var maFast = SimpleMovingAverage(closes, fast);
        var maSlow = SimpleMovingAverage(closes, slow);

        var trades = new List<BacktestTrade>();
        BacktestTrade? current = null;
        decimal capital = config.InitialCapital;
        decimal volume = 0;

        // Starting at max(fast, slow) means bar i − 1 already has both averages. For 5 and 20, the
        // first slow value is at index 19 and the loop starts at 20.
        for (int i = Math.Max(fast, slow); i < quotes.Count; i++)
        {
            // Lifted comparisons on null averages would be false anyway, but skipping keeps the
            // crossover tests on defined values only.
            if (maFast[i] == null || maSlow[i] == null) continue;

            // A cross needs the fast average at or below the slow one on the previous bar and
            // strictly above it now. For example, 99 against 100 and then 101 against 100 is a
            // buy; staying above on later bars triggers nothing.
            bool buySignal = i > 0 && maFast[i - 1] <= maSlow[i - 1] && maFast[i] > maSlow[i];
            bool sellSignal = i > 0 && maFast[i - 1] >= maSlow[i - 1] && maFast[i] < maSlow[i];

            // Buys are ignored while a position is open and sells are ignored while flat, so
            // trades alternate entry and exit.
            if (buySignal && current == null)
            {
                decimal price = closes[i];
                // Sizing uses notional price × multiplier × lots against current capital. At least
                // one lot is always bought, even when one lot's notional exceeds that share. A zero
                // close would throw on division and end the run in the outer catch.
                int v = (int)(capital * config.PositionSizeFraction / (price * config.Multiplier));
                // Example: capital 1,000,000, fraction 0.1, price 4000 and multiplier 10 give
                // 100000 / 40000 = 2.5, which truncates to 2 lots.
                if (v < 1) v = 1;
                // Only price × lots is taken from capital, with no multiplier. The close helpers
                // give back exactly EntryPrice × Volume plus the gross PnL.
                capital -= price * v;
                // Tracks open lots for the final capital line; every close path sets it back to
                // zero.
                volume = v;
                current = new BacktestTrade
                {
                    EntryTime = quotes[i].TradeDate,
                    Direction = "看多",
                    EntryPrice = price,
                    Volume = v,
                    StrategyName = $"MA Crossover ({fast},{slow})",
                    Note = $"MA{fast}上穿MA{slow}，买入信号"
                };
            }
            else if (sellSignal && current != null)
            {
                // Exits at this bar's close (or settlement) with reason signal_close; the helper
                // sets current to null through ref.
                CloseTradeFixed(quotes, i, ref capital, ref current, trades, config, result);
                volume = 0;
            }
        }

        // A position still open after the last bar is closed at the last quote with reason
        // end_of_data, so every trade returned has an exit.
        if (current != null && quotes.Count > 0)
        {
            ForceCloseAtEnd(quotes, ref capital, ref current, trades, config, result);
            volume = 0;
        }

        // quotes[^1] is reachable because RunBacktestAsync returns early on an empty list before
        // calling this loop.
        result.FinalCapital = capital + volume * (quotes[^1].Close ?? 0);
        return trades;
    }

    private static List<BacktestTrade> ApplyRsi(
        List<FuturesDailyQuote> quotes, BacktestConfig config, BacktestResult result)
    {
        // Overbought and oversold are read as ints, so fractional thresholds in Parameters are
        // truncated by Convert.ChangeType.
        int period = Param(config, "period", 14), oversold = Param(config, "oversold", 30), overbought = Param(config, "overbought", 70);
        var closes = quotes.Select(q => q.Close ?? 0m).ToList();
        var rsi = ComputeRsi(closes, period);

        var trades = new List<BacktestTrade>();
        BacktestTrade? current = null;
        decimal capital = config.InitialCapital;

        // The loop starts at period, the first index where ComputeRsi gives a value.
        for (int i = period; i < quotes.Count; i++)
        {
            if (rsi[i] == null) continue;

            // Entry needs RSI strictly below oversold and exit needs it strictly above overbought;
            // in between the position is held. With 30 and 70, an RSI of 28 buys and a later 72
            // sells.
            if (rsi[i] < oversold && current == null)
            {
                decimal price = closes[i];
                // Same sizing rule as the crossover loop: the capital share divided by notional
                // per lot, truncated, with a floor of one lot.
                int v = (int)(capital * config.PositionSizeFraction / (price * config.Multiplier));
                if (v < 1) v = 1;
                capital -= price * v;
                current = new BacktestTrade
                {
                    EntryTime = quotes[i].TradeDate,
                    Direction = "看多",
                    EntryPrice = price,
                    Volume = v,
                    StrategyName = "RSI",
                    Note = $"RSI={rsi[i]:F1}，超卖买入"
                };
            }
            else if (rsi[i] > overbought && current != null)
            {
                CloseTradeFixed(quotes, i, ref capital, ref current, trades, config, result);
            }
        }

        // Closes any leftover position at the last bar so that final capital includes it.
        if (current != null)
        {
            ForceCloseAtEnd(quotes, ref capital, ref current, trades, config, result);
        }

        // After every position is closed, capital holds all returned entry notional and gross PnL.
        result.FinalCapital = capital;
        return trades;
    }

    private static List<BacktestTrade> ApplyMacd(
        List<FuturesDailyQuote> quotes, BacktestConfig config, BacktestResult result)
    {
        // Default 12/26/9. The signal line is a simple average of the MACD line, not an
        // exponential one.
        int fast = Param(config, "fast", 12), slow = Param(config, "slow", 26), signal = Param(config, "signal", 9);
        var closes = quotes.Select(q => q.Close ?? 0m).ToList();
        // ComputeMacd gives values from index slow − 1 on, where the slow EMA is first seeded.
        var macdLine = ComputeMacd(closes, fast, slow);
        // A signal value needs signal consecutive MACD values, so it first appears at slow +
        // signal − 2, which is 33 for 26 and 9.
        var signalLine = SimpleMovingAverageNullable(macdLine, signal);

        var trades = new List<BacktestTrade>();
        BacktestTrade? current = null;
        decimal capital = config.InitialCapital;

        // Starting at slow + signal (35 by default) means bar i − 1 already has both lines
        // defined.
        for (int i = slow + signal; i < quotes.Count; i++)
        {
            if (macdLine[i] == null || signalLine[i] == null) continue;

            // Same crossover rule as the MA loop: at or below on the previous bar and strictly
            // above now to buy, and the mirror image to sell.
            bool buySignal = i > 0 && macdLine[i - 1] <= signalLine[i - 1] && macdLine[i] > signalLine[i];
            bool sellSignal = i > 0 && macdLine[i - 1] >= signalLine[i - 1] && macdLine[i] < signalLine[i];

            if (buySignal && current == null)
            {
                decimal price = closes[i];
                int v = (int)(capital * config.PositionSizeFraction / (price * config.Multiplier));
                if (v < 1) v = 1;
                capital -= price * v;
                current = new BacktestTrade
                {
                    EntryTime = quotes[i].TradeDate,
                    Direction = "看多",
                    EntryPrice = price,
                    Volume = v,
                    StrategyName = "MACD",
                    Note = "MACD上穿信号线，买入"
                };
            }
            else if (sellSignal && current != null)
            {
                CloseTradeFixed(quotes, i, ref capital, ref current, trades, config, result);
            }
        }

        if (current != null)
        {
            ForceCloseAtEnd(quotes, ref capital, ref current, trades, config, result);
        }

        result.FinalCapital = capital;
        return trades;
    }

    private static List<BacktestTrade> ApplyBollinger(
        List<FuturesDailyQuote> quotes, BacktestConfig config, BacktestResult result)
    {
        // Only the period is an int here. stddev is read as a double so that values like 2.5 keep
        // their fraction.
        int period = Param(config, "period", 20);
        double stddev = Param(config, "stddev", 2.0);
        var closes = quotes.Select(q => q.Close ?? 0m).ToList();
        // The middle band is discarded; only the outer bands drive entries and exits.
        var (_, upperBand, lowerBand) = ComputeBollingerBands(closes, period, stddev);

        var trades = new List<BacktestTrade>();
        BacktestTrade? current = null;
        decimal capital = config.InitialCapital;

        // Bands are defined from period − 1, so starting at period leaves one spare warm-up bar.
        for (int i = period; i < quotes.Count; i++)
        {
            if (lowerBand[i] == null || upperBand[i] == null) continue;

            // Touching either band counts, since the test is at-or-beyond. The position is held
            // while price crosses back over the middle band.
            bool buySignal = closes[i] <= lowerBand[i]!.Value;   // 跌破下轨
            bool sellSignal = closes[i] >= upperBand[i]!.Value;  // 突破上轨

            if (buySignal && current == null)
            {
                decimal price = closes[i];
                int v = (int)(capital * config.PositionSizeFraction / (price * config.Multiplier));
                if (v < 1) v = 1;
                capital -= price * v;
                current = new BacktestTrade
                {
                    EntryTime = quotes[i].TradeDate,
                    Direction = "看多",
                    EntryPrice = price,
                    Volume = v,
                    StrategyName = "Bollinger",
                    Note = $"触及下轨({price:N2})，买入"
                };
            }
            else if (sellSignal && current != null)
            {
                CloseTradeFixed(quotes, i, ref capital, ref current, trades, config, result);
            }
        }

        if (current != null)
        {
            ForceCloseAtEnd(quotes, ref capital, ref current, trades, config, result);
        }

        result.FinalCapital = capital;
        return trades;
    }

    /// <summary>
    /// Each bar is scored against futures strategy profiles. A position opens when the score
    /// reaches the threshold, is managed by CheckDynamicExit, and can have one partial take-profit.
    /// Unlike the other loops, this one can also go short.
    /// </summary>
    private List<BacktestTrade> ApplyMultiFactorEnhanced(
        List<FuturesDailyQuote> quotes, BacktestConfig config, BacktestResult result)
    {
        var closes = quotes.Select(q => q.Close ?? 0m).ToList();
        var highs = quotes.Select(q => q.High ?? 0m).ToList();
        var lows = quotes.Select(q => q.Low ?? 0m).ToList();
        // Open interest, not traded volume, fills this list and is passed on as oi to
        // DeriveEnhancedScores.
        var volumes = quotes.Select(q => q.OpenInterest).ToList();

        var rsi = ComputeRsi(closes, 14);
        var ma5 = SimpleMovingAverage(closes, 5);
        var ma10 = SimpleMovingAverage(closes, 10);
        var ma20 = SimpleMovingAverage(closes, 20);
        var ma60 = SimpleMovingAverage(closes, 60);
        // The ATR length comes from config.AtrPeriod. Bars before it is defined fall back to
        // CheckFixedExit.
        var atr = ComputeAtr(highs, lows, closes, config.AtrPeriod);
        var volumeMa = SimpleMovingAverage(closes, 20);

        // The entry threshold comes from the config, not from the template's "threshold" entry.
        // Exits also use threshold − 2 as the signal_close level.
        double threshold = config.MultiFactorThreshold;

        var trades = new List<BacktestTrade>();
        BacktestTrade? current = null;
        decimal capital = config.InitialCapital;

        // Highest and lowest closes since entry feed the trailing stops. Resetting them on each
        // entry keeps one trade's extremes out of the next.
        decimal highestPrice = 0m;
        decimal lowestPrice = decimal.MaxValue;
        // The entry bar index lets MaxHoldingDays count bars, not calendar days.
        int entryBarIndex = 0;
        // Limits partial take-profit to once per trade; it is reset whenever a new trade opens.
        bool partialTpDone = false;

        // Bar 40 is past the warm-up of RSI(14), MA5, MA10 and MA20, which DeriveEnhancedScores
        // dereferences without checks; MA60 is not needed there.
        for (int i = 40; i < quotes.Count; i++)
        {
            if (rsi[i] == null || ma5[i] == null || ma20[i] == null)
                continue;

            var dim = DeriveEnhancedScores(closes, highs, lows, volumes, rsi, ma5, ma10, ma20, ma60, volumeMa, atr, i);

            double bestScore;
            Models.FuturesStrategy bestStrategy;
            bool isBullish;

            // With a fixed StrategyId, a bar is skipped entirely when that Id is not in
            // AllWithCustom. That case never opens a trade and never checks exits.
            if (config.StrategyId > 0)
            {
                var strategy = FuturesStrategy.AllWithCustom.FirstOrDefault(s => s.Id == config.StrategyId);
                if (strategy == null) continue;
                bestScore = ScoreDimensionAgainstStrategy(strategy, dim);
                bestStrategy = strategy;
                // The trade goes long when the strategy leans bullish, or has any bullish weight
                // and the bar's net direction is above 0.2. For example, a weight of 0.3 with
                // NetDirection 0.85 goes long; otherwise it goes short.
                isBullish = strategy.BullishWeight > 0.5
                    || (strategy.BullishWeight > 0 && dim.NetDirection > 0.2);
            }
            else
            {
                // Without a StrategyId, every strategy is scored on every bar. OrderByDescending
                // is stable, so on a tie the one listed first in AllWithCustom wins; an empty list
                // makes First() throw into RunBacktestAsync's catch.
                var strategyScores = new List<(FuturesStrategy strategy, double score)>();
                foreach (var s in FuturesStrategy.AllWithCustom)
                {
                    double score = ScoreDimensionAgainstStrategy(s, dim);
                    strategyScores.Add((s, score));
                }

                var best = strategyScores.OrderByDescending(s => s.score).First();
                bestScore = best.score;
                bestStrategy = best.strategy;
                isBullish = bestStrategy.BullishWeight > 0.5
                    || (bestStrategy.BullishWeight > 0 && dim.NetDirection > 0.2);
            }

            // Scoring runs while a trade is open too, because bestScore feeds the signal_close
            // exit test.
            if (current == null)
            {
                if (bestScore >= threshold)
                {
                    decimal price = closes[i];
                    int v = (int)(capital * config.PositionSizeFraction / (price * config.Multiplier));
                    if (v < 1) v = 1;
                    capital -= price * v;
                    // The direction label decides the sign in Side and GrossPnl, and which extreme
                    // is tracked for trailing stops.
                    string direction = isBullish ? "看多" : "看空";
                    current = new BacktestTrade
                    {
                        EntryTime = quotes[i].TradeDate,
                        Direction = direction,
                        EntryPrice = price,
                        Volume = v,
                        StrategyName = config.StrategyId > 0 ? bestStrategy.Name : $"QF-{bestStrategy.Name}",
                        Note = $"评分{bestScore:F1}, {bestStrategy.Category}, 方向{direction}",
                        DimensionScores = new Dictionary<string, double>
                        {
                            ["方向得分"] = dim.NetDirection,
                            ["期限结构"] = dim.BackwardationScore - dim.ContangoScore,
                            ["仓单变化"] = dim.ReceiptDecreaseScore - dim.ReceiptIncreaseScore,
                            ["持仓排名"] = dim.RankingBullishScore - dim.RankingBearishScore,
                            ["价差偏离"] = dim.SpreadDeviationScore,
                            ["席位趋势"] = dim.SeatBullishScore - dim.SeatBearishScore,
                            ["基差方向"] = dim.BasisBullishScore - dim.BasisBearishScore,
                            ["综合评分"] = bestScore
                        }
                    };
                    // Resets trade state from the entry bar, so the trailing high and low start at
                    // the entry close.
                    highestPrice = price;
                    lowestPrice = price;
                    entryBarIndex = i;
                    partialTpDone = false;
                }
            }
            else
            {
                decimal currentPrice = closes[i];
                decimal entryPrice = current.EntryPrice;

                // Only the extreme that matters for the trade's side is updated. Today's close is
                // counted before the stop test, so a new high can lift the trailing stop on the
                // same bar.
                if (current.Direction == "看多")
                {
                    if (currentPrice > highestPrice) highestPrice = currentPrice;
                }
                else
                {
                    if (currentPrice < lowestPrice) lowestPrice = currentPrice;
                }

                // Any exit rule can close the trade this bar; the returned price may be a stop or
                // target level rather than the close.
                var (shouldClose, exitReason, dynamicExitPrice) = CheckDynamicExit(
                    current, currentPrice, entryPrice, highestPrice, lowestPrice,
                    bestScore, threshold, atr, config, i, entryBarIndex);

                if (shouldClose)
                {
                    // CloseTradeEx books the exit at that level, so an ATR stop fills at exactly
                    // the stop even when the close went further.
                    CloseTradeEx(quotes, i, ref capital, ref current, trades, config, result, dynamicExitPrice, exitReason);
                }
                else if (!partialTpDone && config.PartialTpFraction > 0 && config.PartialTp1Pct > 0)
                {
                    // This is only a trigger flag: it is non-zero once price reaches entry × (1 ±
                    // PartialTp1Pct). The partial exit fires once per trade.
                    decimal curPnLPct = current.Direction == "看多"
                        ? (currentPrice >= current.EntryPrice * (1 + config.PartialTp1Pct) ? config.PartialTp1Pct : decimal.Zero)
                        : (currentPrice <= current.EntryPrice * (1 - config.PartialTp1Pct) ? config.PartialTp1Pct : decimal.Zero);

                    if (curPnLPct > 0)
                    {
                        // Truncates to whole lots: 3 lots × 0.5 gives 1. With one lot it gives 0,
                        // nothing happens, and partialTpDone stays false, so the check repeats on
                        // later bars.
                        int reduceVol = (int)(current.Volume * config.PartialTpFraction);
                        if (reduceVol > 0)
                        {
                            partialTpDone = true;
                            // PnL on the reduced lots uses the bar's close, and the round-trip
                            // commission on those lots is priced at the entry price.
                            decimal partialProfit = GrossPnl(config, current, currentPrice, reduceVol);
                            decimal partialComm = CalcRoundTripCommission(config, current.EntryPrice, reduceVol);
                            // The partial exit is recorded as its own trade with the same entry
                            // time. The metrics therefore count it as a separate trade, and the
                            // later full close only covers the remaining lots.
                            var partialTrade = new BacktestTrade
                            {
                                EntryTime = current.EntryTime,
                                ExitTime = quotes[i].TradeDate,
                                Direction = current.Direction,
                                EntryPrice = current.EntryPrice,
                                ExitPrice = currentPrice,
                                Volume = reduceVol,
                                PnL = partialProfit - partialComm,
                                PnLPercent = current.EntryPrice > 0 ? (currentPrice - current.EntryPrice) * Side(current) / current.EntryPrice * 100 : 0,
                                StrategyName = current.StrategyName,
                                ExitReason = "partial_tp1",
                                Note = $"第一目标止盈{config.PartialTp1Pct * 100:F0}%，部分平仓{reduceVol}手"
                            };
                            result.TotalCommission += partialComm;
                            trades.Add(partialTrade);
                            // The open trade keeps the remaining lots, so its later close and
                            // commission use the smaller Volume.
                            current.Volume -= reduceVol;
                            // Capital gets back the price × volume deducted at entry for the reduced
                            // lots plus their profit. Commission is only reported, never deducted
                            // from capital.
                            capital += current.EntryPrice * reduceVol + partialProfit;
                            // Volume only reaches zero when PartialTpFraction is 1 or more. In
                            // that case the trade ends here without any further close record.
                            if (current.Volume <= 0)
                            {
                                current = null;
                                highestPrice = 0;
                                lowestPrice = decimal.MaxValue;
                            }
                        }
                    }
                }
            }
        }

        // A trade still open after the last bar is closed at the last quote with reason
        // end_of_data.
        if (current != null && quotes.Count > 0)
        {
            ForceCloseAtEnd(quotes, ref capital, ref current, trades, config, result);
        }

        result.FinalCapital = capital;
        return trades;
    }

    /// <summary>
    /// Checks exits in a fixed order: the stop chosen by StopLossMethod, then take-profit, then
    /// maximum holding bars, then a drop in score. The first rule that fires wins, and its price is
    /// where the trade is booked.
    /// </summary>
    private static (bool shouldClose, string exitReason, decimal exitPrice) CheckDynamicExit(
        BacktestTrade current, decimal currentPrice, decimal entryPrice,
        decimal highestPrice, decimal lowestPrice, double bestScore, double threshold,
        List<decimal?> atr, BacktestConfig config, int barIndex, int entryBarIndex)
    {
        // Before ATR is defined, or when the list is shorter than the bar index, the whole check
        // falls back to percentage stops and target at the current close.
        if (atr.Count == 0 || barIndex >= atr.Count || !atr[barIndex].HasValue)
            return CheckFixedExit(current, currentPrice, entryPrice, bestScore, threshold, config);

        double atrVal = (double)atr[barIndex]!.Value;
        bool isBullish = current.Direction == "看多";

        switch (config.StopLossMethod)
        {
            case "atr":
            {
                // Example: entry 4000, ATR 50 and multiplier 2 put a long stop at 3900. A close of
                // 3880 exits at 3900.
                decimal atrStopDist = (decimal)(atrVal * config.AtrStopMultiplier);
                decimal stopPrice = isBullish ? entryPrice - atrStopDist : entryPrice + atrStopDist;
                if (isBullish && currentPrice <= stopPrice)
                    return (true, "stop_loss_atr", stopPrice);
                if (!isBullish && currentPrice >= stopPrice)
                    return (true, "stop_loss_atr", stopPrice);
                break;
            }
            case "trailing_fixed":
            {
                decimal trailPct = config.TrailingStopPct;
                if (isBullish)
                {
                    // The long stop trails the highest close but never sits below entry × (1 − 2 ×
                    // pct). With pct 0.02, entry 4000 and a high of 4200, the stop is max(4116,
                    // 3840) = 4116.
                    decimal trailStop = Math.Max(
                        highestPrice * (decimal.One - trailPct),
                        entryPrice * (decimal.One - trailPct * 2));
                    if (currentPrice <= trailStop)
                        return (true, "trailing_stop", trailStop);
                }
                else
                {
                    // Mirror of the long case: the stop trails the lowest close from above, capped
                    // at entry × (1 + 2 × pct).
                    decimal trailStop = Math.Min(
                        lowestPrice * (decimal.One + trailPct),
                        entryPrice * (decimal.One + trailPct * 2));
                    if (currentPrice >= trailStop)
                        return (true, "trailing_stop", trailStop);
                }
                break;
            }
            case "trailing_atr":
            {
                decimal trailAtrDist = (decimal)(atrVal * config.TrailingAtrMultiplier);
                if (isBullish)
                {
                    // Example: ATR 50 and multiplier 2 give a distance of 100. With a high of 4200
                    // and entry 4000, the stop is max(4100, 3800) = 4100.
                    decimal trailStop = Math.Max(highestPrice - trailAtrDist, entryPrice - trailAtrDist * 2);
                    if (currentPrice <= trailStop)
                        return (true, "trailing_atr_stop", trailStop);
                }
                else
                {
                    // Short side: the lowest close plus the ATR distance, but never above entry
                    // plus twice that distance.
                    decimal trailStop = Math.Min(lowestPrice + trailAtrDist, entryPrice + trailAtrDist * 2);
                    if (currentPrice >= trailStop)
                        return (true, "trailing_atr_stop", trailStop);
                }
                break;
            }
            default:
            {
                // Any other method name uses CheckFixedExit, which can itself close on its stop,
                // target or score. If it does not close, the take-profit and holding checks below
                // still run.
                var fixedResult = CheckFixedExit(current, currentPrice, entryPrice, bestScore, threshold, config);
                if (fixedResult.shouldClose) return fixedResult;
                break;
            }
        }

        // The take-profit rule is chosen separately from the stop rule, so an ATR stop can pair
        // with a percentage target.
        if (config.TakeProfitMethod == "atr")
        {
            decimal atrTpDist = (decimal)(atrVal * config.TakeProfitAtrMultiplier);
            decimal tpPrice = isBullish ? entryPrice + atrTpDist : entryPrice - atrTpDist;
            if (isBullish && currentPrice >= tpPrice)
                return (true, "take_profit_atr", tpPrice);
            if (!isBullish && currentPrice <= tpPrice)
                return (true, "take_profit_atr", tpPrice);
        }
        else
        {
            decimal tpPct = config.FixedTakeProfitPct;
            decimal tpPrice = isBullish
                ? entryPrice * (decimal.One + tpPct)
                : entryPrice * (decimal.One - tpPct);
            if (isBullish && currentPrice >= tpPrice)
                return (true, "take_profit", tpPrice);
            if (!isBullish && currentPrice <= tpPrice)
                return (true, "take_profit", tpPrice);
        }

        // Holding is counted in bars since entry. A zero or negative MaxHoldingDays turns this
        // limit off.
        if (config.MaxHoldingDays > 0 && (barIndex - entryBarIndex) >= config.MaxHoldingDays)
            return (true, "max_holding_days", currentPrice);

        // Exits once the score falls more than 2 below the entry threshold. With threshold 7, a
        // score under 5 closes the trade.
        if (bestScore < threshold - 2)
            return (true, "signal_close", currentPrice);

        // The price is ignored when shouldClose is false.
        return (false, "", decimal.Zero);
    }

    /// <summary>
    /// Percentage-only exits that always book at the current close, even when price has gone past
    /// the stop. For example, stop 0.03 and entry 4000 close a long at any close at or below 3880.
    /// </summary>
    private static (bool shouldClose, string exitReason, decimal exitPrice) CheckFixedExit(
        BacktestTrade current, decimal currentPrice, decimal entryPrice,
        double bestScore, double threshold, BacktestConfig config)
    {
        bool isBullish = current.Direction == "看多";

        decimal stopPct = config.FixedStopLossPct;
        if (isBullish && currentPrice <= entryPrice * (decimal.One - stopPct))
            return (true, "stop_loss", currentPrice);
        if (!isBullish && currentPrice >= entryPrice * (decimal.One + stopPct))
            return (true, "stop_loss", currentPrice);

        decimal takeProfitPct = config.FixedTakeProfitPct;
        if (isBullish && currentPrice >= entryPrice * (decimal.One + takeProfitPct))
            return (true, "take_profit", currentPrice);
        if (!isBullish && currentPrice <= entryPrice * (decimal.One - takeProfitPct))
            return (true, "take_profit", currentPrice);

        // Same score-drop rule as the dynamic path, so a trade exits on a weak signal even without
        // any price rule firing.
        if (bestScore < threshold - 2)
            return (true, "signal_close", currentPrice);

        return (false, "", decimal.Zero);
    }

    // ===== 综合策略多因子评分 =====

    internal class EnhancedDimScores
    {
        /// <summary>
        /// The net lean of the direction pair. For example, 0.9 − 0.05 gives 0.85. It is read both
        /// by DeriveEnhancedScores for later dimensions and by the direction choice.
        /// </summary>
        public double NetDirection => BullishScore - BearishScore;

        /// <summary>
        /// Every score starts at a neutral 0.5. Dimensions not assigned for a bar keep that value.
        /// </summary>
        public double BullishScore { get; set; } = 0.5;
        public double BearishScore { get; set; } = 0.5;
        public double BackwardationScore { get; set; } = 0.5;
        public double ContangoScore { get; set; } = 0.5;
        public double ReceiptDecreaseScore { get; set; } = 0.5;
        public double ReceiptIncreaseScore { get; set; } = 0.5;
        public double RankingBullishScore { get; set; } = 0.5;
        public double RankingBearishScore { get; set; } = 0.5;
        public double SpreadDeviationScore { get; set; } = 0.5;
        public double SeatBullishScore { get; set; } = 0.5;
        public double SeatBearishScore { get; set; } = 0.5;
        public double BasisBullishScore { get; set; } = 0.5;
        public double BasisBearishScore { get; set; } = 0.5;
    }

    /// <summary>
    /// Turns bar i into paired scores between 0 and 1 using price, moving averages, RSI and open
    /// interest. The dimension names are labels for the strategy weights they are matched with. It
    /// dereferences ma5, ma10, ma20 and rsi at i without checks, so callers must pass a bar where
    /// all four are defined.
    /// </summary>
    internal static EnhancedDimScores DeriveEnhancedScores(
        List<decimal> closes, List<decimal> highs, List<decimal> lows,
        List<long> oi,
        List<decimal?> rsi, List<decimal?> ma5, List<decimal?> ma10, List<decimal?> ma20,
        List<decimal?> ma60, List<decimal?> volumeMa, List<decimal?> atr, int i)
    {
        var s = new EnhancedDimScores();
        decimal current = closes[i];
        decimal ma5v = ma5[i]!.Value;
        decimal ma10v = ma10[i]!.Value;
        decimal ma20v = ma20[i]!.Value;
        decimal rsiVal = rsi[i]!.Value;

        bool above5 = current > ma5v, above10 = current > ma10v, above20 = current > ma20v;
        bool bullishAlign = ma5v > ma10v && ma10v > ma20v;
        bool bearishAlign = ma5v < ma10v && ma10v < ma20v;
        // The average fractional change of MA5 per bar over the last two bars. For example, 4040
        // against 4000 two bars back gives 40 / 4040 / 2 ≈ 0.00495.
        double slope5 = i >= 3 ? (double)(ma5v - ma5[i - 2]!.Value) / (double)ma5v / 2.0 : 0.0;

        // The first branch that matches wins. A strong reading needs price above all three
        // averages, the averages in order, and a slope over 0.1%. The weaker branches only look at
        // MA20 and the sign of the slope.
        if (above5 && above10 && above20 && bullishAlign && slope5 > 0.001) { s.BullishScore = 0.9; s.BearishScore = 0.05; }
        else if (!above5 && !above10 && !above20 && bearishAlign && slope5 < -0.001) { s.BullishScore = 0.05; s.BearishScore = 0.9; }
        else if (above20 && slope5 > 0) { s.BullishScore = 0.7; s.BearishScore = 0.2; }
        else if (!above20 && slope5 < 0) { s.BullishScore = 0.2; s.BearishScore = 0.7; }
        else { s.BullishScore = 0.5; s.BearishScore = 0.5; }

        // The fractional distance of the close from MA20. For example, 4100 against 4000 gives
        // 0.025.
        double basisProxy = (double)(current - ma20v) / (double)ma20v;
        // The high backwardation score needs both the MA5 > MA10 > MA20 order and a close more
        // than 2% above MA20; the contango side mirrors this.
        if (bullishAlign && basisProxy > 0.02) { s.BackwardationScore = 0.8; s.ContangoScore = 0.1; }
        else if (bearishAlign && basisProxy < -0.02) { s.BackwardationScore = 0.1; s.ContangoScore = 0.8; }
        else { s.BackwardationScore = 0.4; s.ContangoScore = 0.4; }

        if (i >= 5)
        {
            // Compares the 5-bar changes in open interest and price. Rising interest takes the
            // side of the price move.
            long oiChg = oi[i] - oi[i - 5];
            double priceChg = (double)(closes[i] - closes[i - 5]);
            if (oiChg > 0 && priceChg > 0) { s.ReceiptDecreaseScore = 0.8; s.ReceiptIncreaseScore = 0.1; }
            else if (oiChg > 0 && priceChg < 0) { s.ReceiptDecreaseScore = 0.1; s.ReceiptIncreaseScore = 0.8; }
            else if (oiChg < -100 && priceChg > 0) { s.ReceiptDecreaseScore = 0.6; s.ReceiptIncreaseScore = 0.2; }
            else if (oiChg < -100 && priceChg < 0) { s.ReceiptDecreaseScore = 0.2; s.ReceiptIncreaseScore = 0.6; }
            else { s.ReceiptDecreaseScore = 0.4; s.ReceiptIncreaseScore = 0.4; }
        }

        if (i >= 10)
        {
            // Takes the 10 open-interest values ending at bar i − 1. Their sample coefficient of
            // variation is the spread of those values relative to their mean; a mean of zero gives
            // 0.
            var window = oi.Skip(i - 10).Take(10).ToList();
            double oiMean = window.Average(v => (double)v);
            double oiStd = Math.Sqrt(window.Sum(v => Math.Pow((double)v - oiMean, 2)) / (window.Count - 1));
            double cv = oiMean > 0 ? oiStd / oiMean : 0;
            // Relies on NetDirection already set above, so the direction block must stay ahead of
            // this one. A ranking lean needs both a CV over 0.15 and a clear direction.
            if (cv > 0.15 && s.NetDirection > 0.2) { s.RankingBullishScore = 0.6; s.RankingBearishScore = 0.3; }
            else if (cv > 0.15 && s.NetDirection < -0.2) { s.RankingBullishScore = 0.3; s.RankingBearishScore = 0.6; }
            else { s.RankingBullishScore = 0.5; s.RankingBearishScore = 0.5; }
        }

        // Symmetric in RSI: either extreme scores high. For example, RSI 20 gives 0.95, 30 gives
        // 0.7, 40 gives 0.4 and 50 gives 0.2.
        if (rsiVal < 25) s.SpreadDeviationScore = 0.95;
        else if (rsiVal > 75) s.SpreadDeviationScore = 0.95;
        else if (rsiVal < 35 || rsiVal > 65) s.SpreadDeviationScore = 0.7;
        else if (rsiVal < 45 || rsiVal > 55) s.SpreadDeviationScore = 0.4;
        else s.SpreadDeviationScore = 0.2;

        if (i >= 5)
        {
            // Pearson correlation of close and open interest over bars i − 5 to i − 1. Above 0.6
            // leans bullish and below −0.6 leans bearish.
            double corr = ComputeCorrelation(
                closes.Skip(i - 5).Take(5).Select(c => (double)c).ToList(),
                oi.Skip(i - 5).Take(5).Select(v => (double)v).ToList());
            if (corr > 0.6) { s.SeatBullishScore = 0.7; s.SeatBearishScore = 0.2; }
            else if (corr < -0.6) { s.SeatBullishScore = 0.2; s.SeatBearishScore = 0.7; }
            else { s.SeatBullishScore = 0.4; s.SeatBearishScore = 0.4; }
        }

        // Inverted compared with the backwardation block: a close more than 2% above MA20 scores
        // bearish here, and one more than 2% below scores bullish.
        if (basisProxy > 0.02) { s.BasisBullishScore = 0.2; s.BasisBearishScore = 0.7; }
        else if (basisProxy < -0.02) { s.BasisBullishScore = 0.7; s.BasisBearishScore = 0.2; }
        else { s.BasisBullishScore = 0.5; s.BasisBearishScore = 0.5; }

        return s;
    }

    /// <summary>
    /// Pearson correlation. It returns 0 for fewer than 3 points or when either series is flat. y
    /// is indexed by x's length, so it must be at least as long.
    /// </summary>
    private static double ComputeCorrelation(List<double> x, List<double> y)
    {
        int n = x.Count;
        if (n < 3) return 0;
        double meanX = x.Average(), meanY = y.Average();
        double num = 0, denX = 0, denY = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - meanX, dy = y[i] - meanY;
            num += dx * dy; denX += dx * dx; denY += dy * dy;
        }
        double den = Math.Sqrt(denX * denY);
        return den > 1e-10 ? num / den : 0;
    }

    /// <summary>
    /// A weighted average scaled to 0–10. Direction (3.5), term structure (2.5) and basis (1.5)
    /// always count in the denominator; the other four dimensions are added only when the strategy
    /// gives them more than 0.01 weight.
    /// </summary>
    internal static double ScoreDimensionAgainstStrategy(FuturesStrategy strategy, EnhancedDimScores dim)
    {
        double score = 0; double weightSum = 0;

        // Uses the dimension the strategy leans to. A strategy leaning neither way gets the mean
        // of the two direction scores.
        double dirScore = strategy.BullishWeight > 0.5 ? dim.BullishScore
            : strategy.BearishWeight > 0.5 ? dim.BearishScore
            : (dim.BullishScore + dim.BearishScore) / 2;
        score += dirScore * 3.5; weightSum += 3.5;

        // For example, a strategy with only BullishWeight 1, Bullish 0.9 and BasisBullish 0.2
        // scores (3.15 + 0.3) / 7.5 × 10 = 4.6, since the term and basis weights other than
        // bullish are zero.
        double bmScore = strategy.BackwardationWeight * dim.BackwardationScore
            + strategy.ContangoWeight * dim.ContangoScore;
        score += bmScore * 2.5; weightSum += 2.5;

        double recScore = strategy.ReceiptDecreaseWeight * dim.ReceiptDecreaseScore
            + strategy.ReceiptIncreaseWeight * dim.ReceiptIncreaseScore;
        score += recScore * 1.0;
        if (strategy.ReceiptDecreaseWeight > 0.01 || strategy.ReceiptIncreaseWeight > 0.01) weightSum += 1.0;

        double rankScore = strategy.RankingBullishWeight * dim.RankingBullishScore
            + strategy.RankingBearishWeight * dim.RankingBearishScore;
        score += rankScore * 1.0;
        if (strategy.RankingBullishWeight > 0.01 || strategy.RankingBearishWeight > 0.01) weightSum += 1.0;

        double sprScore = strategy.SpreadDeviationWeight * dim.SpreadDeviationScore;
        score += sprScore * 1.0;
        if (strategy.SpreadDeviationWeight > 0.01) weightSum += 1.0;

        double seatScore = strategy.SeatBullishWeight * dim.SeatBullishScore
            + strategy.SeatBearishWeight * dim.SeatBearishScore;
        score += seatScore * 2.0;
        if (strategy.SeatBullishWeight > 0.01 || strategy.SeatBearishWeight > 0.01) weightSum += 2.0;

        double basiScore = strategy.BullishWeight * dim.BasisBullishScore + strategy.BearishWeight * dim.BasisBearishScore;
        score += basiScore * 1.5; weightSum += 1.5;

        // The score is not capped here; it stays within 0–10 only while the strategy weights are
        // themselves between 0 and 1.
        return weightSum > 0 ? (score / weightSum) * 10.0 : 0;
    }

    // ===== 跨品种套利价差回测 =====

    public async Task<CrossVarietySpreadResult> RunSpreadBacktestAsync(BacktestConfig config)
    {
        // Pair backtest for two products. Each aligned day's spread is compared with the lookback
        // window before it: the trade goes long the spread below −entry z and short above +entry
        // z, and leaves on reversion or a 1.5 × entry stop. Problems are reported in Note instead
        // of thrown.
        var result = new CrossVarietySpreadResult
        {
            ProductA = config.ProductId,
            ProductB = config.SpreadProductId,
            RunTime = DateTime.Now,
            EntryZScore = config.SpreadEntryZScore,
            ExitZScore = config.SpreadExitZScore,
            LookbackDays = config.SpreadLookbackDays
        };

        // Without a second product code the method returns at once, with only the header fields
        // and Note set.
        if (string.IsNullOrEmpty(config.SpreadProductId))
        {
            result.Note = "缺少第二个品种代码 (config.SpreadProductId)";
            return result;
        }

        try
        {
            // Each product's quotes are sorted separately; only dates present in both survive the
            // join below.
            var quotesA = (await _dataService.GetDailyQuotesAsync(config.ProductId, config.StartDate, config.EndDate))
                .OrderBy(q => q.TradeDate).ToList();
            var quotesB = (await _dataService.GetDailyQuotesAsync(config.SpreadProductId, config.StartDate, config.EndDate))
                .OrderBy(q => q.TradeDate).ToList();

            if (quotesA.Count == 0 || quotesB.Count == 0)
            {
                result.Note = $"数据不足 A={quotesA.Count}, B={quotesB.Count}";
                return result;
            }

            // An inner join on TradeDate. Days traded by only one product, or with a missing close
            // on either side, are dropped, so gaps in either series shorten the history.
            var aligned = quotesA
                .Join(quotesB, a => a.TradeDate, b => b.TradeDate, (a, b) => new { a, b })
                .Where(x => x.a.Close.HasValue && x.b.Close.HasValue)
                .OrderBy(x => x.a.TradeDate)
                .Select(x => new SpreadDataPoint
                {
                    TradeDate = x.a.TradeDate,
                    PriceA = x.a.Close!.Value,
                    PriceB = x.b.Close!.Value
                })
                .ToList();

            // Needs at least lookback + 5 aligned days so the loop has several bars to trade after
            // the first full window.
            if (aligned.Count < config.SpreadLookbackDays + 5)
            {
                result.Note = $"对齐后数据不足 ({aligned.Count}天，需要>={config.SpreadLookbackDays + 5})";
                return result;
            }

            result.SpreadHistory = aligned;

            var trades = new List<SpreadTrade>();
            SpreadTrade? current = null;

            for (int i = config.SpreadLookbackDays; i < aligned.Count; i++)
            {
                // The window is the lookback days before bar i and leaves out bar i itself. With a
                // lookback of 20, bar 20 is scored against days 0–19.
                var window = aligned.Skip(i - config.SpreadLookbackDays).Take(config.SpreadLookbackDays).ToList();
                var spreadVals = window.Select(x => (double)x.Spread).ToList();
                double mean = spreadVals.Average();
                double std = spreadVals.Count > 1
                    ? Math.Sqrt(spreadVals.Sum(s => Math.Pow(s - mean, 2)) / (spreadVals.Count - 1))
                    : 0;
                double currentSpread = (double)aligned[i].Spread;
                // A sample standard deviation below 1e-8 gives z = 0, so a flat spread never opens
                // a trade.
                decimal zScore = std > 1e-8 ? (decimal)((currentSpread - mean) / std) : 0m;

                if (current == null)
                {
                    // Entry is at-or-beyond the threshold: z ≤ −entry goes long the spread and z ≥
                    // entry goes short it. Only one spread position exists at a time.
                    if (zScore <= -(decimal)config.SpreadEntryZScore)
                    {
                        current = new SpreadTrade
                        {
                            EntryTime = aligned[i].TradeDate,
                            Direction = "做多价差",
                            EntrySpread = aligned[i].Spread,
                            EntryZScore = zScore,
                            ProductA = config.ProductId,
                            ProductB = config.SpreadProductId
                        };
                    }
                    else if (zScore >= (decimal)config.SpreadEntryZScore)
                    {
                        current = new SpreadTrade
                        {
                            EntryTime = aligned[i].TradeDate,
                            Direction = "做空价差",
                            EntrySpread = aligned[i].Spread,
                            EntryZScore = zScore,
                            ProductA = config.ProductId,
                            ProductB = config.SpreadProductId
                        };
                    }
                }
                else
                {
                    bool shouldClose = false;
                    string exitReason = "";
                    decimal exitSpread = aligned[i].Spread;

                    if (current.Direction == "做多价差")
                    {
                        // Example with entry 2 and exit 0.5: a long opened at z = −2.1 closes on
                        // reversion once z ≥ −0.5, or stops out once z < −3.
                        if (zScore >= -(decimal)config.SpreadExitZScore)
                        {
                            exitReason = "mean_reversion";
                            shouldClose = true;
                        }
                        else if (zScore < -(decimal)(config.SpreadEntryZScore * 1.5))
                        {
                            exitReason = "stop_loss";
                            shouldClose = true;
                        }
                    }
                    else if (current.Direction == "做空价差")
                    {
                        // Mirror for the short spread: reversion once z ≤ exit, and a stop once z
                        // > 1.5 × entry.
                        if (zScore <= (decimal)config.SpreadExitZScore)
                        {
                            exitReason = "mean_reversion";
                            shouldClose = true;
                        }
                        else if (zScore > (decimal)(config.SpreadEntryZScore * 1.5))
                        {
                            exitReason = "stop_loss";
                            shouldClose = true;
                        }
                    }

                    if (shouldClose)
                    {
                        // PnL is in spread points, signed by direction, with no commission. The
                        // percentage divides by the entry spread, so its sign also follows the
                        // sign of that spread.
                        decimal pnl = current.Direction == "做多价差"
                            ? exitSpread - current.EntrySpread
                            : current.EntrySpread - exitSpread;
                        decimal pnlPct = current.EntrySpread != 0 ? pnl / current.EntrySpread * 100 : 0;

                        current.ExitTime = aligned[i].TradeDate;
                        current.ExitSpread = exitSpread;
                        current.ExitZScore = zScore;
                        // Only SpreadMultiplierA turns spread points into money.
                        current.PnL = pnl * (decimal)config.SpreadMultiplierA;
                        current.PnLPercent = pnlPct;
                        current.ExitReason = exitReason;
                        trades.Add(current);
                        current = null;
                    }
                }
            }

            // Closes a leftover position at the last aligned day. Its exit z is recorded as 0
            // rather than recomputed.
            if (current != null && aligned.Count > 0)
            {
                var lastP = aligned[^1];
                decimal pnl = current.Direction == "做多价差"
                    ? lastP.Spread - current.EntrySpread
                    : current.EntrySpread - lastP.Spread;
                current.ExitTime = lastP.TradeDate;
                current.ExitSpread = lastP.Spread;
                current.ExitZScore = 0m;
                current.PnL = pnl * (decimal)config.SpreadMultiplierA;
                current.PnLPercent = current.EntrySpread != 0 ? pnl / current.EntrySpread * 100 : 0;
                current.ExitReason = "end_of_data";
                trades.Add(current);
            }

            result.Trades = trades;
            // Both current values come from the last aligned day. The current z uses a window that
            // includes that day, unlike the loop above.
            result.CurrentSpread = aligned[^1].Spread;
            result.CurrentZScore = ComputeCurrentZScore(aligned, config.SpreadLookbackDays);

            if (trades.Count > 0)
            {
                // Drawdown here runs on cumulative trade PnL in entry order starting from zero,
                // not on capital.
                var pnls = trades.Select(t => (double)t.PnL).ToList();
                double cumPnl = 0, peak = 0, maxDd = 0;
                foreach (var p in pnls)
                {
                    cumPnl += p;
                    if (cumPnl > peak) peak = cumPnl;
                    // Drawdown is relative to peak cumulative PnL and stays 0 until PnL has been
                    // positive.
                    double dd = peak > 0 ? (peak - cumPnl) / peak : 0;
                    if (dd > maxDd) maxDd = dd;
                }
                result.MaxDrawdown = (decimal)maxDd;
            }

            // The live signal applies the entry threshold to the current z, matching the loop's
            // entry rule.
            if (result.CurrentZScore <= -(decimal)config.SpreadEntryZScore)
                result.Signal = "做多价差";
            else if (result.CurrentZScore >= (decimal)config.SpreadEntryZScore)
                result.Signal = "做空价差";
            else
                result.Signal = "neutral";

            result.Note = $"配对 {config.ProductId}-{config.SpreadProductId} | " +
                          $"当前Z={result.CurrentZScore:F2} | 信号={result.Signal} | " +
                          $"共{result.TotalTrades}笔交易 | 胜率{result.WinRate:F1}% | " +
                          $"总盈亏{result.TotalPnL:N2}";
        }
        catch (Exception ex)
        {
            // Any failure, such as from the data service, ends up in Note and in the trace; trades
            // already built are not assigned.
            result.Note = "跨品种价差回测失败: " + ex.Message;
            System.Diagnostics.Trace.WriteLine("[SpreadBacktest] Error: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// The z-score of the last spread against the last lookbackDays points, including that last
    /// point. It returns 0 with fewer than lookback + 1 points or a near-zero deviation.
    /// </summary>
    private static decimal ComputeCurrentZScore(
        List<SpreadDataPoint> aligned, int lookbackDays)
    {
        if (aligned.Count < lookbackDays + 1)
            return 0;

        var window = aligned.Skip(aligned.Count - lookbackDays).Take(lookbackDays)
            .Select(x => (double)x.Spread).ToList();
        double mean = window.Average();
        double std = window.Count > 1
            ? Math.Sqrt(window.Sum(s => Math.Pow(s - mean, 2)) / (window.Count - 1))
            : 0;
        double current = (double)aligned[^1].Spread;
        return std > 1e-8 ? (decimal)((current - mean) / std) : 0;
    }

    /// <summary>
    /// A fixed list of 11 product pairs in the order shown, built fresh on each call; nothing is
    /// awaited.
    /// </summary>
    public async Task<List<(string ProductA, string ProductB, string Label)>> GetSupportedSpreadPairsAsync()
    {
        return new List<(string, string, string)>
        {
            ("RB", "HC", "螺纹钢-热卷"),
            ("M", "Y", "豆粕-豆油"),
            ("TA", "EG", "PTA-乙二醇"),
            ("J", "JM", "焦炭-焦煤"),
            ("I", "RB", "铁矿石-螺纹钢"),
            ("CF", "CY", "棉花-棉纱"),
            ("OI", "RM", "菜油-菜粕"),
            ("AU", "AG", "黄金-白银"),
            ("FG", "SA", "玻璃-纯碱"),
            ("SR", "MA", "白糖-甲醇"),
            ("CU", "AL", "铜-铝"),
        };
    }

    // ===== 参数扫描优化 =====

    public async Task<GridOptimizationResult> RunGridOptimizationAsync(BacktestConfig config)
    {
        // A full grid search: one backtest for every mix of the four value lists. For example, 3 ×
        // 3 × 2 × 2 lists mean 36 runs, each reloading quotes, and trials are ranked by a
        // composite score.
        var result = new GridOptimizationResult
        {
            ProductId = config.ProductId,
            StrategyName = config.StrategyName,
            RunTime = DateTime.Now
        };

        var trials = new List<OptimizationTrial>();

        foreach (double threshold in config.OptimizationThresholds)
        {
            foreach (decimal stopPct in config.OptimizationStopLossPcts)
            {
                foreach (decimal trailPct in config.OptimizationTrailingPcts)
                {
                    foreach (double atrMult in config.OptimizationAtrMultipliers)
                    {
                        // Each trial gets a new config, so RunBacktestAsync's fee and multiplier
                        // writes never touch the caller's. Fields not set here keep
                        // BacktestConfig's own defaults rather than the caller's values.
                        var testConfig = new BacktestConfig
                        {
                            ProductId = config.ProductId,
                            StartDate = config.StartDate,
                            EndDate = config.EndDate,
                            InitialCapital = config.InitialCapital,
                            PositionSizeFraction = config.PositionSizeFraction,
                            CommissionRate = config.CommissionRate,
                            FeeConfig = config.FeeConfig,
                            Multiplier = config.Multiplier,
                            StrategyName = config.StrategyName,
                            MultiFactorThreshold = threshold,
                            FixedStopLossPct = stopPct,
                            StopLossMethod = "atr",
                            TrailingStopPct = trailPct,
                            AtrStopMultiplier = atrMult,
                        };
                        // A trial whose backtest throws is left out of the list; it is not
                        // recorded with a zero score.
                        try
                        {
                            var res = await RunBacktestAsync(testConfig);
                            double composite = 0;
                            // Trials with no trades keep a composite of 0 but are still listed and
                            // ranked.
                            if (res.TotalTrades > 0)
                            {
                                double sharpeW = 0.25;
                                double pfW = 0.20;
                                double wrW = 0.15;
                                double calmarW = 0.15;
                                double ddW = 0.15;
                                double tradeW = 0.10;

                                // The weights sum to 1, and each capped term is scaled to 0–2 ×
                                // weight. Sharpe is not capped. For example, profit factor 2.5
                                // adds 0.2, a 60% win rate adds 0.18 and 25 trades add 0.1.
                                double sharpeScore = (double)res.SharpeRatio * sharpeW;
                                double pfScore = Math.Min((double)res.ProfitFactor, 5.0) / 5.0 * 2.0 * pfW;
                                double wrScore = Math.Min((double)res.WinRate / 100.0, 1.0) * 2.0 * wrW;
                                double calmarScore = Math.Min(res.CalmarRatio, 3.0) / 3.0 * 2.0 * calmarW;
                                // MaxDrawdown here is a fraction of peak equity, so values above 1
                                // floor this term at 0.
                                double ddScore = Math.Max(0, 1.0 - (double)res.MaxDrawdown) * 2.0 * ddW;
                                double tradeScore = Math.Min(res.TotalTrades / 50.0, 1.0) * 2.0 * tradeW;
                                composite = sharpeScore + pfScore + wrScore + calmarScore + ddScore + tradeScore;
                            }
                            trials.Add(new OptimizationTrial
                            {
                                Parameters = new Dictionary<string, double>
                                {
                                    ["threshold"] = threshold,
                                    ["stop_pct"] = (double)stopPct,
                                    ["trail_pct"] = (double)trailPct,
                                    ["atr_mult"] = atrMult
                                },
                                Result = res,
                                CompositeScore = Math.Round(composite, 3)
                            });
                        }
                        catch { }
                    }
                }
            }
        }

        // A stable sort, so equal scores keep grid order. Rank 1 is the highest composite.
        trials = trials.OrderByDescending(t => t.CompositeScore).ToList();
        for (int i = 0; i < trials.Count; i++)
            trials[i].Rank = i + 1;

        result.Trials = trials;
        return result;
    }

    // ===== Walk-Forward 回测 =====

    public async Task<WalkForwardResult> RunWalkForwardAsync(BacktestConfig config)
    {
        // Splits the date range into rolling windows. Each window has an in-sample block followed
        // by an out-of-sample block, and both are backtested with the same fixed parameters;
        // nothing is optimized between them.
        var result = new WalkForwardResult
        {
            ProductId = config.ProductId,
            StrategyName = config.StrategyName,
            WindowSize = config.WalkForwardWindowSize,
            TestSize = config.WalkForwardTestSize,
            RunTime = DateTime.Now
        };

        try
        {
            // Quotes are loaded here only to count days and pick window boundary dates. Each
            // window's backtest loads its own range again.
            var quotes = await _dataService.GetDailyQuotesAsync(config.ProductId, config.StartDate, config.EndDate);
            if (quotes.Count < config.WalkForwardWindowSize + config.WalkForwardTestSize)
            {
                System.Diagnostics.Trace.WriteLine($"[WalkForward] 数据不足 ({quotes.Count}天，需要>={config.WalkForwardWindowSize + config.WalkForwardTestSize})");
                return result;
            }

            quotes = quotes.OrderBy(q => q.TradeDate).ToList();

            int totalDays = quotes.Count;
            int stepSize = config.WalkForwardTestSize;
            int windowCount = 0;

            // The step equals the test size, so the out-of-sample blocks are next to each other.
            // For example, a window of 120, a test size of 20 and 300 days give starts 0, 20, …,
            // 160: 9 windows.
            for (int start = 0; start + config.WalkForwardWindowSize + config.WalkForwardTestSize <= totalDays; start += stepSize)
            {
                int isEnd = start + config.WalkForwardWindowSize;
                int oosStart = isEnd;
                // The loop condition already keeps the test block inside the data. The size check
                // below therefore only ends the loop when the test size itself is under 5.
                int oosEnd = Math.Min(oosStart + config.WalkForwardTestSize, totalDays);

                if (oosEnd - oosStart < 5) break;

                var wfWindow = new WalkForwardWindow
                {
                    WindowIndex = windowCount,
                    IsStart = quotes[start].TradeDate,
                    IsEnd = quotes[isEnd - 1].TradeDate,
                    OosStart = quotes[oosStart].TradeDate,
                    OosEnd = quotes[oosEnd - 1].TradeDate
                };

                // The in-sample config is a new object bounded by the dates of its first and last
                // bar. Fields not copied, such as take-profit settings and StrategyId, take
                // BacktestConfig's defaults.
                var isConfig = new BacktestConfig
                {
                    ProductId = config.ProductId,
                    StartDate = quotes[start].TradeDate,
                    EndDate = quotes[isEnd - 1].TradeDate,
                    InitialCapital = config.InitialCapital,
                    PositionSizeFraction = config.PositionSizeFraction,
                    CommissionRate = config.CommissionRate,
                    FeeConfig = config.FeeConfig,
                    Multiplier = config.Multiplier,
                    StrategyName = config.StrategyName,
                    MultiFactorThreshold = config.MultiFactorThreshold,
                    FixedStopLossPct = config.FixedStopLossPct,
                    StopLossMethod = config.StopLossMethod,
                };
                // In-sample results are only recorded; they do not change the out-of-sample
                // settings.
                var isResult = await RunBacktestAsync(isConfig);
                wfWindow.IsTrades = isResult.TotalTrades;
                wfWindow.IsWinRate = isResult.WinRate;
                wfWindow.IsSharpe = isResult.SharpeRatio;
                wfWindow.IsMaxDrawdown = isResult.MaxDrawdown;
                wfWindow.IsTotalPnL = isResult.TotalPnL;

                var oosConfig = new BacktestConfig
                {
                    ProductId = config.ProductId,
                    StartDate = quotes[oosStart].TradeDate,
                    EndDate = quotes[oosEnd - 1].TradeDate,
                    InitialCapital = config.InitialCapital,
                    PositionSizeFraction = config.PositionSizeFraction,
                    CommissionRate = config.CommissionRate,
                    FeeConfig = config.FeeConfig,
                    Multiplier = config.Multiplier,
                    StrategyName = config.StrategyName,
                    MultiFactorThreshold = config.MultiFactorThreshold,
                    FixedStopLossPct = config.FixedStopLossPct,
                    StopLossMethod = config.StopLossMethod,
                };
                var oosResult = await RunBacktestAsync(oosConfig);
                wfWindow.OosTrades = oosResult.TotalTrades;
                wfWindow.OosWinRate = oosResult.WinRate;
                wfWindow.OosSharpe = oosResult.SharpeRatio;
                wfWindow.OosMaxDrawdown = oosResult.MaxDrawdown;
                wfWindow.OosTotalPnL = oosResult.TotalPnL;

                result.Windows.Add(wfWindow);
                windowCount++;

                // A positive WalkForwardWindows caps the window count; zero or less means no cap.
                if (windowCount >= config.WalkForwardWindows && config.WalkForwardWindows > 0)
                    break;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[WalkForward] Error: {ex.Message}");
        }

        return result;
    }

    // ===== 统计计算 =====

    /// <summary>
    /// 计算累计盈亏最大回撤、夏普比率
    /// </summary>
    internal static void ComputeMetrics(BacktestResult result, BacktestConfig config)
    {
        // Works out the maximum drawdown of equity and a per-trade Sharpe ratio; with no trades
        // nothing is written.
        var trades = result.Trades;
        if (trades.Count == 0) return;

        // 按时间排序积累盈亏
        var sorted = trades.OrderBy(t => t.ExitTime ?? t.EntryTime).ToList();
        // Equity starts at initial capital and adds each trade's net PnL in exit order; trades
        // without an exit time sort by entry time.
        double equity = (double)config.InitialCapital;
        double peak = equity;
        double maxDd = 0;

        foreach (var t in sorted)
        {
            equity += (double)t.PnL;
            if (equity > peak) peak = equity;
            // Drawdown is measured on equity (initial capital plus cumulative PnL) from its peak.
            double dd = peak > 0 ? (peak - equity) / peak : 0;
            if (dd > maxDd) maxDd = dd;
        }

        result.MaxDrawdown = (decimal)maxDd;

        // 简易夏普（基于每笔PnL百分比标准差）
        if (trades.Count >= 3)
        {
            // Uses trade PnL percentages in list order. Annualizing by √252 treats each trade as
            // one day: a mean of 1.0 and a deviation of 2.0 give 0.5 × 15.87 ≈ 7.94.
            var returns = trades.Select(t => (double)t.PnLPercent).ToList();
            double avg = returns.Average();
            double std = Math.Sqrt(returns.Sum(r => Math.Pow(r - avg, 2)) / (returns.Count - 1));
            result.SharpeRatio = std > 0.001 ? (avg / std) * Math.Sqrt(252) : 0;
        }
    }

    /// <summary>
    /// 计算高级量化指标：索提诺比率、卡玛比率、Omega比率、VaR、KRatio等
    /// </summary>
    internal static void ComputeAdvancedMetrics(BacktestResult result)
    {
        // Needs at least 3 trades. It reads MaxDrawdown, so it must run after ComputeMetrics.
        var trades = result.Trades;
        if (trades.Count < 3) return;

        var returns = trades.Select(t => (double)t.PnLPercent).ToList();
        var pnls = trades.Select(t => (double)t.PnL).ToList();

        // 收益率统计
        double avgReturn = returns.Average();
        int n = returns.Count;
        // Sample standard deviation of per-trade percentage returns; it is reused for skewness and
        // kurtosis below.
        double stdDev = Math.Sqrt(returns.Sum(r => Math.Pow(r - avgReturn, 2)) / (n - 1));
        result.ReturnStdDev = stdDev;

        // 下行标准差 (Sortino 分母)
        double downsideVar = returns
            .Where(r => r < 0)
            .Sum(r => r * r) / (n - 1);
        // Downside deviation sums the squares of losing returns only, but divides by n − 1 over
        // all trades, so many winners shrink it.
        double downsideStd = Math.Sqrt(downsideVar);

        // ---- 索提诺比率 ----
        result.SortinoRatio = downsideStd > 0.001 ? (avgReturn / downsideStd) * Math.Sqrt(252) : 0;

        // ---- 卡玛比率 ----
        if (result.MaxDrawdown > 0)
        {
            // 年化收益率估算
            double annualizedReturn = avgReturn * 252;
            // The return is in percent, so the fractional drawdown is taken in percent too.
            result.CalmarRatio = annualizedReturn / ((double)Math.Abs(result.MaxDrawdown) * 100);
        }

        // 斯特林比率
        var downsides = pnls.Where(p => p < 0).ToList();
        // The average money loss over losing trades, or 0 when there are none.
        double avgDownside = downsides.Count > 0 ? Math.Abs(downsides.Average()) : 0;
        // The added 0.1 keeps the denominator positive. For example, a mean return of 0.5
        // annualizes to 126, and with an average loss of 200 that gives 126 / 200.1 ≈ 0.63.
        double avgLoss = avgDownside + 0.1;
        // Because of the 0.1 added above, this test always passes and SterlingRatio is always set.
        if (avgLoss > 0.001)
        {
            double annualizedReturn = avgReturn * 252;
            result.SterlingRatio = annualizedReturn / avgLoss;
        }

        // ---- Omega 比率 ----
        double threshold = 0; // 无风险收益率为0
        // Omega is the sum of returns above zero over the absolute sum of those below. With no
        // losses it becomes positive infinity if there were any gains, and 0 otherwise.
        double gains = returns.Where(r => r > threshold).Sum(r => r - threshold);
        double losses = Math.Abs(returns.Where(r => r < threshold).Sum(r => r - threshold));
        result.OmegaRatio = losses > 0.001 ? gains / losses : (gains > 0 ? double.PositiveInfinity : 0);

        // ---- K-Ratio (收益稳定性) ----
        var sortedTrades = trades.OrderBy(t => t.ExitTime ?? t.EntryTime).ToList();
        // Cumulative net PnL in exit order provides the series for the regression below.
        double cumPnl = 0;
        var cumReturns = new List<double>();
        foreach (var t in sortedTrades)
        {
            cumPnl += (double)t.PnL;
            cumReturns.Add(cumPnl);
        }

        if (cumReturns.Count >= 3)
        {
            // 线性回归斜率
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;
            for (int i = 0; i < cumReturns.Count; i++)
            {
                double x = i + 1;
                // 10000 is added before the log, and the result is floored at 1, so a deep
                // cumulative loss does not produce a log of zero or a negative number.
                double y = Math.Log(Math.Max(cumReturns[i] + 10000, 1));
                sumX += x;
                sumY += y;
                sumXY += x * y;
                sumX2 += x * x;
            }
            // The least-squares slope of y on x = 1..n: (nΣxy − ΣxΣy) / (nΣx² − (Σx)²).
            double slope = (cumReturns.Count * sumXY - sumX * sumY) / (cumReturns.Count * sumX2 - sumX * sumX);
            // 残差标准误
            double yMean = sumY / cumReturns.Count;
            double ssRes = 0;
            for (int i = 0; i < cumReturns.Count; i++)
            {
                double predicted = yMean + slope * (i + 1 - sumX / cumReturns.Count);
                ssRes += Math.Pow(cumReturns[i] - predicted, 2);
            }
            // Uses n − 2 degrees of freedom; the guard of at least 3 points keeps the divisor
            // positive.
            double slopeStdErr = Math.Sqrt(ssRes / (cumReturns.Count - 2));
            result.KRatio = slopeStdErr > 0.001 ? slope / slopeStdErr : 0;
        }

        // ---- 最大连续盈亏 ----
        int currentWins = 0, currentLosses = 0;
        int maxWins = 0, maxLosses = 0;
        // Streaks follow the original trade order, not the sorted one. A trade with exactly zero
        // PnL counts as a loss and breaks a winning streak.
        foreach (var t in trades)
        {
            if (t.PnL > 0) { currentWins++; currentLosses = 0; }
            else { currentLosses++; currentWins = 0; }
            if (currentWins > maxWins) maxWins = currentWins;
            if (currentLosses > maxLosses) maxLosses = currentLosses;
        }
        result.MaxConsecutiveWins = maxWins;
        result.MaxConsecutiveLosses = maxLosses;

        // ---- 偏度/峰度 ----
        if (n >= 3)
        {
            // Skewness and kurtosis use sums of cubed and fourth-power deviations over (n − 1)σ³
            // and (n − 1)σ⁴. No 3 is subtracted from the kurtosis.
            double m3 = returns.Sum(r => Math.Pow(r - avgReturn, 3));
            double m3Div = (n - 1) * Math.Pow(stdDev, 3);
            result.ReturnSkewness = m3Div > 0.001 ? m3 / m3Div : 0;

            double m4 = returns.Sum(r => Math.Pow(r - avgReturn, 4));
            double m4Div = (n - 1) * Math.Pow(stdDev, 4);
            result.ReturnKurtosis = m4Div > 0.001 ? m4 / m4Div : 0;
        }

        // ---- VaR / CVaR ----
        var sortedReturns = returns.OrderBy(r => r).ToList();
        // The 5% index is floored, so under 20 trades it is 0 and VaR is the single worst return.
        // For example, 40 trades give index 2, and CVaR averages the 3 worst.
        int idx5 = (int)Math.Floor(n * 0.05);
        if (idx5 >= 0 && idx5 < n)
        {
            result.VaR95 = (decimal)sortedReturns[idx5];
            int count5 = Math.Max(idx5 + 1, 1);
            result.CVaR95 = (decimal)sortedReturns.Take(count5).Average();
        }

        // ---- 月度统计 ----
        var monthGroups = trades
            .GroupBy(t => new { (t.ExitTime ?? t.EntryTime).Year, (t.ExitTime ?? t.EntryTime).Month })
            .ToList();

        // Monthly figures need trades in at least two distinct calendar months, grouped by exit
        // month or by entry month when there is no exit.
        if (monthGroups.Count >= 2)
        {
            int profitMonths = 0;
            decimal bestMonth = decimal.MinValue;
            decimal worstMonth = decimal.MaxValue;

            foreach (var mg in monthGroups)
            {
                decimal monthPnl = mg.Sum(t => t.PnL);
                if (monthPnl > 0) profitMonths++;
                if (monthPnl > bestMonth) bestMonth = monthPnl;
                if (monthPnl < worstMonth) worstMonth = monthPnl;
            }

            // The share of months with positive summed PnL, as a percentage; best and worst are
            // money sums.
            result.MonthlyWinRate = (double)profitMonths / monthGroups.Count * 100;
            result.BestMonthReturn = bestMonth;
            result.WorstMonthReturn = worstMonth;
        }
    }

    // ===== Helpers =====

    /// <summary>
    /// 计算往返手续费：优先使用按品种配置，回退到 CommissionRate
    /// </summary>
    private static decimal CalcRoundTripCommission(BacktestConfig config, decimal entryPrice, int volume)
    {
        // A non-positive multiplier is treated as 1, so commission is never zero just because the
        // multiplier is missing.
        var fc = config.FeeConfig;
        int multiplier = config.Multiplier > 0 ? config.Multiplier : 1;
        // Without a fee profile, commission is rate × notional × 2 legs. Example: 4000 × 10 × 3
        // lots × 0.0001 × 2 = 24.
        if (fc == null || fc.IsNone)
            return entryPrice * multiplier * volume * config.CommissionRate * 2m;

        // 按合约价值计算每手手续费
        decimal tradeValue = entryPrice * multiplier;
        // The fee profile prices one lot from the contract value at entry. The closing leg is
        // charged at that same entry value rather than the exit price.
        decimal feePerLot = fc.CalculateFeePerLot(tradeValue);
        return feePerLot * volume * 2m; // 开平仓各一次
    }

    /// <summary>盈亏方向：看空为 -1，其余为 1</summary>
    private static int Side(BacktestTrade trade) => trade.Direction == "看空" ? -1 : 1;

    /// <summary>毛盈亏（金额）：按方向的价差 × 手数 × 合约乘数</summary>
    private static decimal GrossPnl(BacktestConfig config, BacktestTrade trade, decimal exitPrice, int volume)
        => (exitPrice - trade.EntryPrice) * Side(trade) * volume * (config.Multiplier > 0 ? config.Multiplier : 1);

    /// <summary>模板参数（config.Parameters）中的数值，缺省时取 fallback</summary>
    private static T Param<T>(BacktestConfig config, string key, T fallback)
        => config.Parameters.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T)) : fallback;

    /// <summary>
    /// Closes the open trade at bar idx, using the close if present, otherwise the settlement,
    /// otherwise the entry price, which gives zero gross PnL. It books net PnL, returns capital,
    /// adds commission and appends the trade.
    /// </summary>
    private static void CloseTradeFixed(
        List<FuturesDailyQuote> quotes, int idx, ref decimal capital,
        ref BacktestTrade? current, List<BacktestTrade> trades,
        BacktestConfig config, BacktestResult result)
    {
        if (current == null) return;
        decimal exitPrice = quotes[idx].Close ?? quotes[idx].Settlement ?? current.EntryPrice;
        // Example: a long entered at 4000 and exited at 4100, with 2 lots and multiplier 10, makes
        // 100 × 2 × 10 = 2000 gross.
        decimal grossPnl = GrossPnl(config, current, exitPrice, current.Volume);
        decimal commission = CalcRoundTripCommission(config, current.EntryPrice, current.Volume);
        current.ExitTime = quotes[idx].TradeDate;
        current.ExitPrice = exitPrice;
        current.PnL = grossPnl - commission;
        // The percentage is per unit of price and signed by side, independent of lots and
        // multiplier. For example, a short from 4000 to 3900 gives (−100)(−1) / 4000 × 100 = 2.5.
        current.PnLPercent = current.EntryPrice > 0 ? (exitPrice - current.EntryPrice) * Side(current) / current.EntryPrice * 100 : 0;
        current.ExitReason = "signal_close";
        // Capital gets back the entry notional plus the gross PnL. Commission is tracked in
        // TotalCommission but never taken from capital, so FinalCapital is gross of fees.
        capital += current.EntryPrice * current.Volume + grossPnl;
        result.TotalCommission += commission;
        trades.Add(current);
        // Clearing through ref marks the caller's loop as flat, so the next buy signal can open a
        // new trade.
        current = null;
    }

    /// <summary>
    /// Same booking as CloseTradeFixed but at the last quote, with reason end_of_data; it does
    /// nothing if there is no trade or no quote.
    /// </summary>
    private static void ForceCloseAtEnd(
        List<FuturesDailyQuote> quotes, ref decimal capital,
        ref BacktestTrade? current, List<BacktestTrade> trades,
        BacktestConfig config, BacktestResult result)
    {
        if (current == null || quotes.Count == 0) return;
        var lastQ = quotes[^1];
        decimal exitPrice = lastQ.Close ?? lastQ.Settlement ?? current.EntryPrice;
        decimal grossPnl = GrossPnl(config, current, exitPrice, current.Volume);
        decimal commission = CalcRoundTripCommission(config, current.EntryPrice, current.Volume);
        current.ExitTime = lastQ.TradeDate;
        current.ExitPrice = exitPrice;
        current.PnL = grossPnl - commission;
        current.PnLPercent = current.EntryPrice > 0 ? (exitPrice - current.EntryPrice) * Side(current) / current.EntryPrice * 100 : 0;
        current.ExitReason = "end_of_data";
        capital += current.EntryPrice * current.Volume + grossPnl;
        result.TotalCommission += commission;
        trades.Add(current);
        current = null;
    }

    /// <summary>
    /// Same booking as CloseTradeFixed, except the exit price and reason come from the caller. This
    /// lets a stop or target level be used instead of the bar's close.
    /// </summary>
    private static void CloseTradeEx(
        List<FuturesDailyQuote> quotes, int idx, ref decimal capital,
        ref BacktestTrade? current, List<BacktestTrade> trades,
        BacktestConfig config, BacktestResult result, decimal exitPrice, string exitReason)
    {
        if (current == null) return;
        decimal grossPnl = GrossPnl(config, current, exitPrice, current.Volume);
        decimal commission = CalcRoundTripCommission(config, current.EntryPrice, current.Volume);
        current.ExitTime = quotes[idx].TradeDate;
        current.ExitPrice = exitPrice;
        current.PnL = grossPnl - commission;
        current.PnLPercent = current.EntryPrice > 0 ? (exitPrice - current.EntryPrice) * Side(current) / current.EntryPrice * 100 : 0;
        current.ExitReason = exitReason;
        capital += current.EntryPrice * current.Volume + grossPnl;
        result.TotalCommission += commission;
        trades.Add(current);
        current = null;
    }

    /// <summary>
    /// The output is as long as the input, with null for the first period − 1 entries; each value
    /// re-averages its window. For example, period 3 on [1, 2, 3, 4] gives null, null, 2, 3.
    /// </summary>
    internal static List<decimal?> SimpleMovingAverage(List<decimal> values, int period)
    {
        var result = new List<decimal?>();
        for (int i = 0; i < values.Count; i++)
        {
            if (i < period - 1)
                result.Add(null);
            else
            {
                decimal avg = values.Skip(i - period + 1).Take(period).Average();
                result.Add(avg);
            }
        }
        return result;
    }

    private static List<decimal?> SimpleMovingAverageNullable(List<decimal?> values, int period)
    {
        var result = new List<decimal?>();
        for (int i = 0; i < values.Count; i++)
        {
            if (i < period - 1)
                result.Add(null);
            else
            {
                var window = values.Skip(i - period + 1).Take(period).Where(v => v.HasValue).Select(v => v!.Value).ToList();
                // A window with any null gives null, so a value appears only after period
                // consecutive defined inputs.
                result.Add(window.Count < period ? null : window.Average());
            }
        }
        return result;
    }

    /// <summary>
    /// RSI from simple averages of gains and losses over the last period changes, not Wilder's
    /// smoothing. With fewer than period + 1 closes it returns an empty list rather than a list of
    /// nulls.
    /// </summary>
    internal static List<decimal?> ComputeRsi(List<decimal> closes, int period)
    {
        decimal maxRs100 = 100m;
        var result = new List<decimal?>();
        if (closes.Count < period + 1) return result;

        for (int i = 0; i < closes.Count; i++)
        {
            if (i < period)
            {
                result.Add(null);
                continue;
            }

            decimal gains = 0, losses = 0;
            // Changes run from closes[i − period] to closes[i], so value i uses exactly period
            // price changes.
            for (int j = i - period + 1; j <= i; j++)
            {
                decimal change = closes[j] - closes[j - 1];
                if (change > 0) gains += change;
                else losses -= change;
            }
            decimal avgGain = gains / period;
            decimal avgLoss = losses / period;
            // With no losses in the window RSI is 100. For example, gains of 14 and losses of 7
            // give rs = 2 and RSI = 100 − 100 / 3 ≈ 66.67.
            if (avgLoss == 0) { result.Add(maxRs100); continue; }
            decimal rs = avgGain / avgLoss;
            result.Add(100m - (100m / (1m + rs)));
        }
        return result;
    }

    /// <summary>
    /// The MACD line is the fast EMA minus the slow EMA, null until both exist, which is from index
    /// slow − 1 when slow is the longer period.
    /// </summary>
    internal static List<decimal?> ComputeMacd(List<decimal> closes, int fast, int slow)
    {
        var emaFast = Ema(closes, fast);
        var emaSlow = Ema(closes, slow);
        var result = new List<decimal?>();
        for (int i = 0; i < closes.Count; i++)
        {
            result.Add(emaFast[i] is null || emaSlow[i] is null
                ? null
                : emaFast[i]!.Value - emaSlow[i]!.Value);
        }
        return result;
    }

    /// <summary>
    /// Seeded at index period − 1 with the simple average of the first period values, then smoothed
    /// with k = 2 / (period + 1); for example, period 9 gives k = 0.2.
    /// </summary>
    internal static List<decimal?> Ema(List<decimal> values, int period)
    {
        var result = new List<decimal?>();
        if (values.Count == 0) return result;

        double k = 2.0 / (period + 1);
        decimal? prev = null;

        for (int i = 0; i < values.Count; i++)
        {
            if (i < period - 1)
                result.Add(null);
            else if (i == period - 1)
            {
                prev = values.Take(period).Average();
                result.Add(prev);
            }
            else
            {
                // The update runs in double and is converted back, so values carry double rounding
                // rather than exact decimal arithmetic.
                prev = (decimal)((double)values[i] * k + (double)prev!.Value * (1 - k));
                result.Add(prev);
            }
        }
        return result;
    }

    internal static (List<decimal?> Middle, List<decimal?> Upper, List<decimal?> Lower) ComputeBollingerBands(
        List<decimal> values, int period, double stddev)
    {
        var middle = SimpleMovingAverage(values, period);
        var upper = new List<decimal?>();
        var lower = new List<decimal?>();

        for (int i = 0; i < values.Count; i++)
        {
            if (i < period - 1 || middle[i] == null)
            {
                upper.Add(null);
                lower.Add(null);
                continue;
            }
            var window = values.Skip(i - period + 1).Take(period).Select(v => (double)v).ToList();
            double avg = (double)middle[i]!.Value;
            // Population standard deviation, dividing by period, around the simple average. The
            // bands sit stddev deviations either side.
            double sd = Math.Sqrt(window.Sum(v => Math.Pow(v - avg, 2)) / period);
            upper.Add((decimal)(avg + stddev * sd));
            lower.Add((decimal)(avg - stddev * sd));
        }

        return (middle, upper, lower);
    }

    /// <summary>
    /// ATR is a simple average of true ranges, not Wilder's smoothing. The first bar's true range
    /// is just high − low, since it has no previous close.
    /// </summary>
    internal static List<decimal?> ComputeAtr(
        List<decimal> highs, List<decimal> lows, List<decimal> closes, int period)
    {
        var trueRanges = new List<decimal?>();
        for (int i = 0; i < highs.Count; i++)
        {
            if (i == 0)
            {
                trueRanges.Add(highs[i] - lows[i]);
            }
            else
            {
                // The true range also covers gaps from the previous close. For example, a high of
                // 4050, a low of 3980 and a previous close of 4070 give max(70, 20, 90) = 90.
                decimal range = Math.Max(
                    highs[i] - lows[i],
                    Math.Max(
                        Math.Abs(highs[i] - closes[i - 1]),
                        Math.Abs(lows[i] - closes[i - 1])
                    )
                );
                trueRanges.Add(range);
            }
        }
        return SimpleMovingAverageNullable(trueRanges, period);
    }
}

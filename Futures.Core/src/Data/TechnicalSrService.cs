/*
 * Computes technical support and resistance levels for a futures product from its recent daily
 * quotes. A product id is turned into an exchange-qualified code through a static table. The
 * mapping service resolves that code to the latest mapped contract, and the data service supplies
 * that contract's daily bars, with one case-swapped retry. From the bars it derives pivot points,
 * moving averages, Bollinger bands, high/low windows and ATR, picks the levels nearest the
 * caller's price and writes a one-line note. Every outcome, including failures, is reported
 * through the returned result rather than by throwing.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Futures.Core.Models;

namespace Futures.Core.Data
{
    /// <summary>技术支撑/阻力分析服务</summary>
    public class TechnicalSrService : ITechnicalSrService
    {
        /// <summary>
        /// Static, so every instance writes through the same "TechnicalSr" logger.
        /// </summary>
        private static readonly ILogger _logger = Futures.Core.Logging.LogManager.CreateLogger("TechnicalSr");

        // product_id → main contract ts_code mapping
        private static readonly Dictionary<string, string> MainContractMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "au", "SHFE.au" }, { "ag", "SHFE.ag" }, { "cu", "SHFE.cu" }, { "al", "SHFE.al" },
            { "zn", "SHFE.zn" }, { "pb", "SHFE.pb" }, { "ni", "SHFE.ni" }, { "sn", "SHFE.sn" },
            { "rb", "SHFE.rb" }, { "hc", "SHFE.hc" }, { "ru", "SHFE.ru" }, { "bu", "SHFE.bu" },
            { "ss", "SHFE.ss" }, { "ao", "SHFE.ao" }, { "br", "SHFE.br" }, { "sp", "SHFE.sp" },
            { "fu", "SHFE.fu" }, { "sc", "INE.sc" }, { "lu", "INE.lu" }, { "nr", "INE.nr" },
            { "bc", "INE.bc" }, { "ec", "INE.ec" }, { "a", "DCE.a" }, { "b", "DCE.b" },
            { "m", "DCE.m" }, { "y", "DCE.y" }, { "p", "DCE.p" }, { "c", "DCE.c" },
            { "cs", "DCE.cs" }, { "jd", "DCE.jd" }, { "lh", "DCE.lh" }, { "i", "DCE.i" },
            { "j", "DCE.j" }, { "jm", "DCE.jm" }, { "l", "DCE.l" }, { "pp", "DCE.pp" },
            { "v", "DCE.v" }, { "eg", "DCE.eg" }, { "eb", "DCE.eb" }, { "pg", "DCE.pg" },
            { "rr", "DCE.rr" }, { "fb", "DCE.fb" }, { "bb", "DCE.bb" }, { "sr", "CZCE.SR" },
            { "cf", "CZCE.CF" }, { "cy", "CZCE.CY" }, { "ta", "CZCE.TA" }, { "ma", "CZCE.MA" },
            { "fg", "CZCE.FG" }, { "sa", "CZCE.SA" }, { "rm", "CZCE.RM" }, { "oi", "CZCE.OI" },
            { "rs", "CZCE.RS" }, { "wh", "CZCE.WH" }, { "pm", "CZCE.PM" }, { "jr", "CZCE.JR" },
            { "lr", "CZCE.LR" }, { "ri", "CZCE.RI" }, { "sf", "CZCE.SF" }, { "sm", "CZCE.SM" },
            { "zc", "CZCE.ZC" }, { "ur", "CZCE.UR" }, { "ap", "CZCE.AP" }, { "cj", "CZCE.CJ" },
            { "pf", "CZCE.PF" }, { "pk", "CZCE.PK" }, { "px", "CZCE.PX" }, { "sh", "CZCE.SH" },
            { "si", "GFEX.si" }, { "lc", "GFEX.lc" }, { "gf", "GFEX.gf" }, { "if", "CFFEX.IF" },
            { "ih", "CFFEX.IH" }, { "ic", "CFFEX.IC" }, { "im", "CFFEX.IM" }, { "t", "CFFEX.T" },
            { "tf", "CFFEX.TF" }, { "ts", "CFFEX.TS" }, { "tl", "CFFEX.TL" },
        };

        private readonly IFuturesDataService _dataService;
        private readonly IFuturesMappingPersistenceService _mappingService;

        public TechnicalSrService(IFuturesDataService dataService, IFuturesMappingPersistenceService mappingService)
        {
            _dataService = dataService;
            _mappingService = mappingService;
        }

        /// <summary>
        /// Always returns a result. Each early exit sets only AnalysisNote, and HasData is set true
        /// only once valid closes exist.
        /// </summary>
        public async Task<SupportResistanceResult> GetSupportResistanceAsync(string productId, decimal underlyingPrice, int lookbackDays = 60)
        {
            // Seeding CurrentPrice with the caller's price means early returns still report a
            // price; it is replaced by the latest close once bars are loaded.
            var result = new SupportResistanceResult { CurrentPrice = underlyingPrice };
            try
            {
                // 1) 获取主力合约 ts_code
                if (!MainContractMap.TryGetValue(productId, out var mainTsCode))
                {
                    result.AnalysisNote = $"品种 {productId} 无合约映射";
                    return result;
                }

                // 2) 从 fut_mappings 表取 DB 最新映射（非硬编码）
                var mappingTsCode = await GetMappingTsCodeAsync(mainTsCode);
                // Covers both a missing record and an empty mapped code, since
                // GetMappingTsCodeAsync returns null for either.
                if (string.IsNullOrEmpty(mappingTsCode))
                {
                    result.AnalysisNote = $"品种 {productId} 无主力合约映射数据（fut_mappings 无数据，请先运行主力合约采集）";
                    return result;
                }

                var tqSymbol = mappingTsCode;

                // 2) get daily quotes
                var end = DateTime.Today;
                // The window is in calendar days and doubled: lookbackDays 60 asks for bars from
                // 120 days ago up to today. totalDays later counts the valid closes actually
                // returned, which can differ from lookbackDays.
                var start = end.AddDays(-lookbackDays * 2);
                var quotes = await _dataService.GetDailyQuotesAsync(tqSymbol, start, end);

                // Fallback: if no data found, try swapping the product name case
                if (quotes.Count == 0)
                {
                    // The swapped symbol is tried only when the first query returned nothing, and
                    // only once.
                    var swapped = SwapCase(tqSymbol);
                    if (swapped != tqSymbol)
                    {
                        _logger.LogInformation($"Swapping case: {tqSymbol} -> {swapped}");
                        quotes = await _dataService.GetDailyQuotesAsync(swapped, start, end);
                    }
                }

                if (quotes.Count == 0)
                {
                    result.AnalysisNote = $"品种 {productId} ({mappingTsCode}) 无日线行情数据";
                    return result;
                }

                // Ascending date order makes Last and TakeLast refer to the most recent sessions.
                quotes = quotes.OrderBy(q => q.TradeDate).ToList();
                // Closes, highs and lows drop null or non-positive values independently, so the
                // three lists can differ in length and the same index need not be the same day.
                var closePrices = quotes.Select(q => q.Close ?? 0m).Where(c => c > 0m).ToList();
                var highs = quotes.Select(q => q.High ?? 0m).Where(h => h > 0m).ToList();
                var lows = quotes.Select(q => q.Low ?? 0m).Where(l => l > 0m).ToList();

                if (closePrices.Count == 0)
                {
                    result.AnalysisNote = $"品种 {productId} 日线数据无有效价格";
                    return result;
                }

                var latest = quotes.Last();
                // A null field on the newest bar falls back to the last valid value of that
                // series. If a series has no valid values at all, Last, Max or Min throws and the
                // catch turns that into a failure note.
                var latestClose = latest.Close ?? closePrices.Last();
                var latestHigh = latest.High ?? highs.Last();
                var latestLow = latest.Low ?? lows.Last();
                var totalDays = closePrices.Count;

                result.CurrentPrice = latestClose;
                result.HasData = true;

                // 3) Pivot Point (classic)
                var pivot = (latestHigh + latestLow + latestClose) / 3m;
                result.Pivot = pivot;
                result.R1 = 2m * pivot - latestLow;
                result.R2 = pivot + (latestHigh - latestLow);
                result.R3 = latestHigh + 2m * (pivot - latestLow);
                result.S1 = 2m * pivot - latestHigh;
                result.S2 = pivot - (latestHigh - latestLow);
                result.S3 = latestLow - 2m * (latestHigh - pivot);

                // 4) MAs
                result.Ma5 = totalDays >= 5 ? closePrices.TakeLast(5).Average() : closePrices.Average();
                result.Ma10 = totalDays >= 10 ? closePrices.TakeLast(10).Average() : closePrices.Average();
                result.Ma20 = totalDays >= 20 ? closePrices.TakeLast(20).Average() : closePrices.Average();
                result.Ma60 = totalDays >= 60 ? closePrices.TakeLast(60).Average() : closePrices.Average();

                // 5) Bollinger Bands (20-day SMA, 2 std dev)
                var bbPeriod = Math.Min(20, closePrices.Count);
                var bbCloses = closePrices.TakeLast(bbPeriod).ToList();
                var bbSma = bbCloses.Average();
                result.BollingerMiddle = bbSma;
                if (bbCloses.Count >= 2)
                {
                    var stdDev = (decimal)Math.Sqrt((double)(bbCloses.Sum(c => (c - bbSma) * (c - bbSma)) / bbCloses.Count));
                    result.BollingerUpper = bbSma + 2 * stdDev;
                    result.BollingerLower = bbSma - 2 * stdDev;
                }
                else
                {
                    // fallback: ±2% band
                    result.BollingerUpper = bbSma * 1.02m;
                    result.BollingerLower = bbSma * 0.98m;
                }

                // 6) High/Low windows
                var hl20Period = Math.Min(20, highs.Count);
                var hl60Period = Math.Min(60, highs.Count);
                result.High20 = highs.TakeLast(hl20Period).Max();
                result.Low20 = lows.TakeLast(hl20Period).Min();
                result.High60 = highs.TakeLast(hl60Period).Max();
                result.Low60 = lows.TakeLast(hl60Period).Min();

                // 7) ATR-14
                var atrResults = StrategyBacktestService.ComputeAtr(highs, lows, closePrices, 14);
                if (atrResults.Count > 0)
                {
                    var atrVal = atrResults[atrResults.Count - 1];
                    if (atrVal.HasValue && atrVal.Value > 0m)
                    {
                        result.Atr14 = atrVal.Value;
                        if (latestClose > 0m)
                            result.AtrPct = Math.Round(atrVal.Value / latestClose * 100m, 2);
                    }
                }

                // 8) Determine nearest support/resistance
                IdentifyNearestLevels(result, underlyingPrice);

                // 9) Build analysis note
                result.AnalysisNote = BuildAnalysisNote(result, productId, mappingTsCode, totalDays);
                _logger.LogInformation($"{productId}: SR={result.NearestSupport?.ToString("F2") ?? "N/A"}");
            }
            catch (Exception ex)
            {
                // Fields filled before the exception stay on the result; only the note is replaced
                // with the message.
                result.AnalysisNote = $"技术支撑/阻力分析失败: {ex.Message}";
                _logger.LogError(ex, $"Error: {ex}");
            }
            return result;
        }

        /// <summary>
        /// Chooses the highest candidate strictly below price as support and the lowest strictly
        /// above as resistance. Zero or negative levels, such as unset ones, are ignored, and a
        /// level equal to price is neither. Both sorts are stable, so on equal prices the earlier
        /// entry in the list wins, e.g. R1 before MA5. At price 100 with MA5=97 and High20=105 as
        /// the nearest levels, support is MA5 at 3.00% and resistance is High20 at 5.00%.
        /// </summary>
        private static void IdentifyNearestLevels(SupportResistanceResult result, decimal price)
        {
            // A non-positive price leaves both nearest levels unset, so the note reports no
            // support and no resistance.
            if (price <= 0m) return;
            var levels = new List<(decimal price, string note)>
            {
                (result.R1, "R1"), (result.R2, "R2"), (result.R3, "R3"),
                (result.S1, "S1"), (result.S2, "S2"), (result.S3, "S3"),
                (result.Ma5, "MA5"), (result.Ma10, "MA10"), (result.Ma20, "MA20"), (result.Ma60, "MA60"),
                (result.BollingerUpper, "Bollinger上轨"), (result.BollingerLower, "Bollinger下轨"),
                (result.High20, "20日高点"), (result.Low20, "20日低点"),
                (result.High60, "60日高点"), (result.Low60, "60日低点"),
            };

            var below = levels.Where(l => l.price > 0m && l.price < price)
                              .OrderByDescending(l => l.price)
                              .ToList();
            if (below.Count > 0)
            {
                result.NearestSupport = below[0].price;
                result.NearestSupportNote = below[0].note;
                result.SupportDistancePct = Math.Round((price - below[0].price) / price * 100m, 2);
            }

            var above = levels.Where(l => l.price > 0m && l.price > price)
                              .OrderBy(l => l.price)
                              .ToList();
            if (above.Count > 0)
            {
                result.NearestResistance = above[0].price;
                result.NearestResistanceNote = above[0].note;
                result.ResistanceDistancePct = Math.Round((above[0].price - price) / price * 100m, 2);
            }
        }

        /// <summary>
        /// Builds segments in a fixed order and joins them with " | ". Distances are shown to one
        /// decimal and prices to two.
        /// </summary>
        private static string BuildAnalysisNote(SupportResistanceResult r, string productId, string mappingTsCode, int totalDays)
        {
            var parts = new List<string>();
            var supStr = r.NearestSupport.HasValue
                ? $"支撑 {r.NearestSupportNote}@{r.NearestSupport:F2} ({r.SupportDistancePct:F1}%)"
                : "下方无明显技术支撑";
            var resStr = r.NearestResistance.HasValue
                ? $"阻力 {r.NearestResistanceNote}@{r.NearestResistance:F2} ({r.ResistanceDistancePct:F1}%)"
                : "上方无明显技术阻力";

            parts.Add($"主力 {mappingTsCode} ({totalDays}日)");
            parts.Add($"支撑/阻力: {supStr} | {resStr}");
            parts.Add($"Pivot={r.Pivot:F2} R1={r.R1:F2} R2={r.R2:F2} R3={r.R3:F2} S1={r.S1:F2} S2={r.S2:F2} S3={r.S3:F2}");

            // The positive check keeps the deviation from dividing by zero. CurrentPrice 102
            // against MA20 100 shows a 2.0% deviation.
            if (r.Ma20 > 0m)
            {
                var deviation = (r.CurrentPrice - r.Ma20) / r.Ma20 * 100m;
                parts.Add($"MA20={r.Ma20:F2} (偏离{deviation:F1}%) MA60={r.Ma60:F2}");
            }

            if (r.BollingerUpper > 0m && r.BollingerLower > 0m)
            {
                var bbWidth = r.BollingerUpper - r.BollingerLower;
                // Position is measured from the lower band as a share of the width. Bands 95 to
                // 105 with price 102 give 70%, and a zero width falls back to 50%.
                var bbPos = bbWidth > 0m ? (r.CurrentPrice - r.BollingerLower) / bbWidth * 100m : 50m;
                parts.Add($"Bollinger[{r.BollingerLower:F2} ~ {r.BollingerUpper:F2}] 当前位置{bbPos:F0}%");
            }

            parts.Add($"20日区间[{r.Low20:F2} ~ {r.High20:F2}] 60日区间[{r.Low60:F2} ~ {r.High60:F2}]");

            // The warnings use the rounded distances, so 1.99% warns and 2.00% does not. Support
            // and resistance warnings can both appear.
            if (r.NearestSupport.HasValue && r.SupportDistancePct < 2.0m)
                parts.Add("⚠ 当前价临近技术支撑，做多需确认支撑有效性");

            if (r.NearestResistance.HasValue && r.ResistanceDistancePct < 2.0m)
                parts.Add("⚠ 当前价临近技术阻力，做空需确认阻力有效性");

            return string.Join(" | ", parts);
        }

        /// <summary>从 fut_mappings 表获取最新映射 ts_code，无数据返回 null</summary>
        private async Task<string?> GetMappingTsCodeAsync(string mainTsCode)
        {
            // Returns null when there is no record or its mapped code is empty, so callers need
            // only a null-or-empty check.
            var record = await _mappingService.GetLatestMappingAsync(mainTsCode);
            if (record != null && !string.IsNullOrEmpty(record.MappingTsCode))
                return record.MappingTsCode;
            return null;
        }

        /// <summary>
        /// Swap the case of the product portion in a ts_code.
        /// E.g. "CZCE.sr" ↔ "CZCE.SR", "SHFE.au" ↔ "SHFE.AU"
        /// </summary>
        private static string SwapCase(string symbol)
        {
            // Splits at the first dot only and leaves the exchange part untouched. A symbol with
            // no dot, or ending in a dot, comes back unchanged, which makes the caller skip the
            // retry.
            var dotIdx = symbol.IndexOf('.');
            if (dotIdx < 0 || dotIdx >= symbol.Length - 1) return symbol;

            var exchange = symbol.Substring(0, dotIdx);
            var product = symbol.Substring(dotIdx + 1);
            var swapped = new StringBuilder(product.Length);
            foreach (var c in product)
            {
                // Each character flips on its own, so "CZCE.SR" becomes "CZCE.sr", mixed case
                // inverts letter by letter, and digits stay as they are.
                swapped.Append(char.IsLower(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return $"{exchange}.{swapped}";
        }
    }
}

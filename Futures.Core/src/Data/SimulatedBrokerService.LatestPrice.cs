/*
 * Looks up a symbol's latest positive last price recorded since local midnight, trying a chain of
 * progressively looser matches against quotes_realtime and ending with an exact match in
 * quotes_option_realtime. Each step runs one single-row query, ordered by datetime descending, on
 * the caller's connection. It returns as soon as a step yields a positive decimal, and returns
 * null if none does. Dotted symbols get extra exact and candidate lookups first, so the looser
 * patterns cannot pick up another contract's price.
 */
using Npgsql;

namespace Futures.Core.Data
{
    /// <summary>本地模拟经纪人服务</summary>
    public class SimulatedBrokerService : IBrokerService
    {
        /// <summary>
        /// The connection is used as given and is never opened or closed here. A missing row, a
        /// DBNull, a non-decimal value, or a price of zero or below all count as no match, and the
        /// search moves on to the next step.
        /// </summary>
        private static async Task<decimal?> GetLatestPriceAsync(string symbol, NpgsqlConnection conn)
        {
            // DateTime.Today is local midnight, so only quotes stamped on or after the start of
            // the current local day are considered by every query.
            var today = DateTime.Today;
            // Keeps the text up to and including the first dot, e.g. "SHFE.rb2410" gives "SHFE.".
            // A symbol without a dot gives an empty string and skips step 1.
            var exchangePrefix = symbol.Contains('.') ? symbol.Substring(0, symbol.IndexOf('.')) + "." : "";

            // 1) 带交易所后缀的代码：先精确匹配（本代码及其候选代码），再按前缀 + 交易所后缀匹配当天最新价格
            if (!string.IsNullOrEmpty(exchangePrefix))
            {
                await using var cmdExact = new NpgsqlCommand(
                    @"SELECT last_price FROM quotes_realtime
                          WHERE symbol = @sym AND datetime >= @today
                          ORDER BY datetime DESC LIMIT 1", conn);
                cmdExact.Parameters.AddWithValue("@sym", symbol);
                cmdExact.Parameters.AddWithValue("@today", today);
                var exactResult = await cmdExact.ExecuteScalarAsync();
                if (exactResult is decimal dExact && dExact > 0)
                    return dExact;

                // 候选代码精确匹配当天最新价：在下面各步的模糊匹配之前，免得取到别的合约的价格
                var candidates = TradingPositionService.GenerateCandidateSymbols(symbol);
                foreach (var candidate in candidates)
                {
                    // The symbol itself was already tried just above. The comparison ignores case,
                    // so a candidate that differs from the symbol only in case is skipped too.
                    if (string.Equals(candidate, symbol, StringComparison.OrdinalIgnoreCase)) continue;
                    await using var cmdCand = new NpgsqlCommand(
                        "SELECT last_price FROM quotes_realtime WHERE symbol = @cand AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
                    cmdCand.Parameters.AddWithValue("@cand", candidate);
                    cmdCand.Parameters.AddWithValue("@today", today);
                    var candResult = await cmdCand.ExecuteScalarAsync();
                    if (candResult is decimal dCand && dCand > 0)
                        return dCand;
                }

                // Everything after the first dot, e.g. "rb2410" from "SHFE.rb2410".
                var exchange = symbol[(symbol.IndexOf('.') + 1)..];
                await using var cmdTwoPartPrefix = new NpgsqlCommand(
                    @"SELECT last_price FROM quotes_realtime
                              WHERE symbol LIKE @tpat AND symbol LIKE @exPat AND datetime >= @today
                              ORDER BY datetime DESC LIMIT 1", conn);
                // Together the two patterns require a symbol that starts with "SHFE." and ends
                // with "rb2410", with anything allowed in between.
                cmdTwoPartPrefix.Parameters.AddWithValue("@tpat", "%" + exchange);
                cmdTwoPartPrefix.Parameters.AddWithValue("@exPat", exchangePrefix + "%");
                cmdTwoPartPrefix.Parameters.AddWithValue("@today", today);
                var result = await cmdTwoPartPrefix.ExecuteScalarAsync();
                if (result is decimal dTwoPart && dTwoPart > 0)
                    return dTwoPart;
            }

            // 2) 精确匹配当天最新价格
            await using var cmdLatest = new NpgsqlCommand(
                "SELECT last_price FROM quotes_realtime WHERE symbol = @sym AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
            cmdLatest.Parameters.AddWithValue("@sym", symbol);
            cmdLatest.Parameters.AddWithValue("@today", today);
            var latestResult = await cmdLatest.ExecuteScalarAsync();
            if (latestResult is decimal dLatest && dLatest > 0)
                return dLatest;

            // 3) 前缀匹配当天最新价格
            await using var cmdPrefix = new NpgsqlCommand(
                "SELECT last_price FROM quotes_realtime WHERE symbol LIKE @pat AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
            // For "SHFE.rb2410" the pattern is "SHFE.rb2410%", which also matches longer codes
            // that begin with the symbol.
            cmdPrefix.Parameters.AddWithValue("@pat", symbol + "%");
            cmdPrefix.Parameters.AddWithValue("@today", today);
            var prefixResult = await cmdPrefix.ExecuteScalarAsync();
            if (prefixResult is decimal dPrefix && dPrefix > 0)
                return dPrefix;

            // 4) 后缀匹配当天最新价格
            await using var cmdExchange = new NpgsqlCommand(
                "SELECT last_price FROM quotes_realtime WHERE symbol LIKE @spat AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
            cmdExchange.Parameters.AddWithValue("@spat", "%" + symbol);
            cmdExchange.Parameters.AddWithValue("@today", today);
            var exchangeResult = await cmdExchange.ExecuteScalarAsync();
            if (exchangeResult is decimal dExchange && dExchange > 0)
                return dExchange;

            // 4.5) 按最后一个点之后的部分做后缀匹配当天最新价
            var pLastDot = symbol.LastIndexOf('.');
            // Runs only when a dot exists and is not the last character, so the product part is
            // non-empty. For "SHFE.rb2410" the pattern is "%rb2410", which can match symbols from
            // any exchange.
            if (pLastDot >= 0 && pLastDot < symbol.Length - 1)
            {
                var product = symbol.Substring(pLastDot + 1);
                await using var cmdProdSubstr = new NpgsqlCommand(
                    @"SELECT last_price FROM quotes_realtime WHERE symbol LIKE @tpat AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
                cmdProdSubstr.Parameters.AddWithValue("@tpat", "%" + product);
                cmdProdSubstr.Parameters.AddWithValue("@today", today);
                var prodSubstrResult = await cmdProdSubstr.ExecuteScalarAsync();
                if (prodSubstrResult is decimal dProdSubstr && dProdSubstr > 0)
                    return dProdSubstr;
            }

            // 6) 去掉最后一个点之后的部分，按代码后缀匹配
            if (pLastDot > 0)
            {
                // Reached only when the last dot is not at position 0, so the kept text is
                // non-empty. "SHFE.rb2410" gives the pattern "%SHFE", and "A.B.C" gives "%A.B".
                var productCode = symbol.Substring(0, pLastDot);
                await using var cmdProdCode = new NpgsqlCommand(
                    "SELECT last_price FROM quotes_realtime WHERE symbol LIKE @bdpat AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
                cmdProdCode.Parameters.AddWithValue("@bdpat", "%" + productCode);
                cmdProdCode.Parameters.AddWithValue("@today", today);
                var prodResult = await cmdProdCode.ExecuteScalarAsync();
                if (prodResult is decimal dProd && dProd > 0)
                    return dProd;
            }

            // 7) 期权实时行情表匹配当天最新价格
            await using var cmdOption = new NpgsqlCommand(
                "SELECT last_price FROM quotes_option_realtime WHERE symbol = @sym AND datetime >= @today ORDER BY datetime DESC LIMIT 1", conn);
            // This is the final step for symbols with no usable price in the futures table. Its
            // result is returned directly, so a missing or non-positive price here ends in null.
            cmdOption.Parameters.AddWithValue("@sym", symbol);
            cmdOption.Parameters.AddWithValue("@today", today);
            var optResult = await cmdOption.ExecuteScalarAsync();
            return optResult is decimal dOpt && dOpt > 0 ? dOpt : null;
        }
    }
}

/*
 * Declares persistence for stocks: the stock list with suspension status, stock daily bars, index
 * daily bars and financial reports. Each save method takes a batch and returns an int, and reads
 * go by ts code.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public interface IStockService
    {
        Task<List<StockInfo>> GetAllStocksAsync();
        Task<int> GetActiveStockCountAsync();
        Task<int> SaveStocksAsync(IEnumerable<StockInfo> stocks);
        /// <summary>
        /// Each tuple pairs a stock code with a suspend type and a trade date, and all three are
        /// plain strings.
        /// </summary>
        Task UpdateSuspendStatusAsync(IEnumerable<(string TsCode, string SuspendType, string TradeDate)> suspendData);
        Task<List<StockInfo>> GetSuspendedStocksAsync();
        Task<int> SaveStockDailyAsync(List<StockDailyRecord> records);
        Task<List<StockDailyRecord>> GetStockDailyAsync(string tsCode, int days = 60);
        Task<Dictionary<string, string>> GetStockDailyLatestDatesAsync();
        Task<int> SaveStockIndexDailyAsync(List<StockIndexRecord> records);
        Task<List<StockIndexRecord>> GetStockIndexDailyAsync(string tsCode, int days = 60);
        /// <summary>
        /// The result is nullable, so callers must handle a missing index record, unlike the
        /// list-returning reads.
        /// </summary>
        Task<StockIndexRecord?> GetLatestIndexAsync(string tsCode);
        Task<int> SaveFinancialAsync(List<StockFinancial> records);
        Task<List<StockFinancial>> GetFinancialAsync(string tsCode, int count = 4);
    }
}

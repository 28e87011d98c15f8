/*
 * Declares read access to stock market data: daily bars for an index or a stock over a window of
 * days, the latest indices, and financial reports.
 */
using Futures.Core.Models;

namespace Futures.Core.Data
{
    public interface IStockMarketService
    {
        Task<List<StockIndexRecord>> GetIndexDailyAsync(string tsCode, int days = 60);
        Task<List<StockDailyRecord>> GetStockDailyAsync(string tsCode, int days = 60);
        Task<Dictionary<string, StockIndexRecord>> GetLatestIndicesAsync();
        Task<StockFinancial> GetLatestFinancialAsync(string tsCode);
        Task<List<StockFinancial>> GetFinancialAsync(string tsCode, int count = 4);
    }
}

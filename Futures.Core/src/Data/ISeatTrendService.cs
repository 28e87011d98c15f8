/*
 * Declares per-product seat-trend note and signal lookups over days, which defaults to 5; both
 * results are nullable.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface ISeatTrendService
{
    Task<string?> GetTrendNoteAsync(string productId, int days = 5);
    Task<SeatTrendSignal?> GetTrendSignalAsync(string productId, int days = 5);
}

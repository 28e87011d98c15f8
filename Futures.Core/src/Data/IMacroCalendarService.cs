/*
 * Declares macro-calendar queries for overall or per-product summaries and event lists, each with
 * daysAhead defaulting to 7.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IMacroCalendarService
{
    Task<string?> GetSummaryAsync(int daysAhead = 7);
    Task<string?> GetProductSummaryAsync(string productId, int daysAhead = 7);
    Task<List<MacroCalendarEvent>> GetEventsByProductAsync(string productId, int daysAhead = 7);
}

/*
 * Payload of FuturesBacktestRequestedEvent: strategy, product, exchange and entry-timing text,
 * with strings defaulting to empty.
 */
namespace Futures.Module.Shared.Navigation;

public class FuturesBacktestRequest
{
    public int StrategyId { get; set; }

    public string ProductId { get; set; } = "";

    public string ProductName { get; set; } = "";

    public string ExchangeId { get; set; } = "";

    public string StrategyName { get; set; } = "";

    public string EntryTimingScore { get; set; } = "";

    public string EntryTimingNote { get; set; } = "";
}

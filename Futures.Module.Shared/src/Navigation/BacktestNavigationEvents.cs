/*
 * Prism events that publish futures or options backtest requests with strategy, product, exchange
 * and entry-timing fields. OptionsBacktestRequest has the same fields as FuturesBacktestRequest.
 */
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

public class FuturesBacktestRequestedEvent : PubSubEvent<FuturesBacktestRequest>;
public class OptionsBacktestRequestedEvent : PubSubEvent<OptionsBacktestRequest>;

public class OptionsBacktestRequest
{
    public int StrategyId { get; set; }

    public string ProductId { get; set; } = "";

    public string ProductName { get; set; } = "";

    public string ExchangeId { get; set; } = "";

    public string StrategyName { get; set; } = "";

    public string EntryTimingScore { get; set; } = "";

    public string EntryTimingNote { get; set; } = "";
}

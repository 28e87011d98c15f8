/*
 * Prism event that publishes a read-only list of auto-trade log entries for chain display.
 */
using Futures.Core.Models;
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

public class ShowAutoTradeChainEvent : PubSubEvent<IReadOnlyList<AutoTradeLogEntry>>;

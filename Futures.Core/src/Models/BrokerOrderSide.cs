/*
 * Broker order side. BUY is 0, so an unset value reads as BUY.
 */
namespace Futures.Core.Models;

public enum BrokerOrderSide
{
    BUY = 0,
    SELL = 1,
}

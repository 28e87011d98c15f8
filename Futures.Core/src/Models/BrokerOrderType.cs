/*
 * Broker order type. Market is 0, the value an unset field holds.
 */
namespace Futures.Core.Models;

public enum BrokerOrderType
{
    Market = 0,
    Limit = 1,
}

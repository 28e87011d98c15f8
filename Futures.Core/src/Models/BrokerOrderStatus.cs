/*
 * Broker order states. Pending is 0, the value an unset field holds.
 */
namespace Futures.Core.Models;

public enum BrokerOrderStatus
{
    Pending = 0,
    Filled = 1,
    PartiallyFilled = 2,
    Cancelled = 3,
    Rejected = 4,
}

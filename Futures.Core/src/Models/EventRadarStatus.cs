/*
 * Event radar status. NotEntered is 0, so an unset value reads as it.
 */
namespace Futures.Core.Models;

public enum EventRadarStatus
{
    NotEntered = 0,
    Forecasted = 1,
    Released = 2,
}

namespace Futures.Core.Models;

/// <summary>
/// AllEntered is zero, so an uninitialized value reads as AllEntered.
/// </summary>
public enum TaskEntryStatus
{
    AllEntered = 0,
    ForecastOnly = 1,
    Upcoming = 2,
    NeedEntry = 3,
}

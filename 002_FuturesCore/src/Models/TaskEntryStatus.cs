namespace Futures.Core.Models;

/// <summary>
/// Completed is zero, so an uninitialized value reads as Completed.
/// </summary>
public enum TaskEntryStatus
{
    Completed = 0,
    Partial = 1,
    Pending = 2,
    DueSoon = 3,
}

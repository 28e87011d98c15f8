/*
 * Execution classes. NoPlan is 0, the value an unset field takes.
 */
namespace Futures.Core.Models;

public enum ExecutionClassKind
{
    NoPlan = 0,
    OnPlan = 1,
    Chased = 2,
    BetterPrice = 3,
}

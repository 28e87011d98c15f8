/*
 * Immutable pair of direction and timing strings for one product, both fixed by the constructor.
 */
namespace Futures.Core.Models;

/// <summary>
/// 自动执行守护状态：某品种最新研判的执行方向与入场时机（等/慎 时挂单不撮合）
/// </summary>
public class AutoExecutionState
{
    public AutoExecutionState(string direction, string timing)
    {
        Direction = direction;
        Timing = timing;
    }

    public string Direction { get; }
    public string Timing { get; }
}

using Futures.Core.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Futures.Core.Data
{
/// <summary>
/// 模拟交易账户服务接口
    /// 新引擎：下单即持仓，不管方向，开/平通过 HoldingDirection 区分
    /// </summary>
    public interface IBrokerService
    {
        /// <summary>获取或创建模拟账户</summary>
        Task<BrokerAccount> GetAccountAsync();

        /// <summary>下单（开仓/平仓/减仓）
        /// direction = "BUY" → 多头持仓 或 平/减 空头持仓
        /// direction = "SELL" → 空头持仓 或 平/减 多头持仓
        /// OFFSET ≤ HOLDING 总量时为减仓（不平不开）
        /// </summary>
        Task<BrokerOrder?> PlaceOrderAsync(
            string symbol, string productId, BrokerOrderSide side,
            BrokerOrderType type, int volume, decimal? price,
            string direction, string strategyName,
            string entryDescription = "",
            decimal? slippageTicks = null,
            string takeProfitRule = "", string stopLossRule = "");

        /// <summary>撤销挂单</summary>
        Task<bool> CancelOrderAsync(long orderId);

        /// <summary>查询订单</summary>
        Task<List<BrokerOrder>> GetOrdersAsync(BrokerOrderStatus? status = null, int limit = 100);

        /// <summary>查询活跃订单（PENDING/PARTIAL）</summary>
        Task<List<BrokerOrder>> GetActiveOrdersAsync();

        /// <summary>刷新限价单成交状态</summary>
        Task<int> RefreshAsync();

        /// <summary>手动平仓：已有持仓 + 操作相反方向 = 平对应数量</summary>
        Task<BrokerOrder?> ClosePositionAsync(TradingPosition position);

        /// <summary>策略下单（根据策略参数在模拟账户下开仓 + 可选平仓挂单）</summary>
        Task<StrategyOrderResult> PlaceStrategyOrdersAsync(SavedStrategy strategy);

        /// <summary>策略结算：查找对应持仓并平仓</summary>
        Task<StrategyCloseResult> SettleStrategyCloseAsync(int strategyId, string reason);

        /// <summary>
        /// 对账：价格缺失导致的冻结保证金不释放问题
        /// 修复有期货持仓、期权持仓但任一方价格为空，导致保证金被冻结无法释放的情况
        /// </summary>
        Task<int> ReconcileFrozenMarginAsync();

        /// <summary>
        /// 账户余额重新对账：根据实际持仓重新计算保证金，修复因撤销/平仓时流动资金重复退款导致的账目不一致
        /// </summary>
        Task<int> ReconcileAccountAsync();

        /// <summary>自动交易执行守卫字典：记录已执行回合的状态</summary>
        ConcurrentDictionary<string, AutoExecutionState> AutoExecutionGuard { get; }
    }
}

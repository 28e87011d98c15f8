using Futures.Core.Models;
namespace Futures.Core.Data
{
using System;
using System.Threading.Tasks;

/// <summary>
/// 每日结算服务接口
    /// </summary>
    public interface IDailySettlementService
    {
        /// <summary>
        /// 启动自动结算：每个交易日结束后（含夜盘，即次日起）、尚无记录时结算一次（含程序关闭期间结束的交易日）
        /// </summary>
        void Start();

        /// <summary>
        /// 收盘后结算：逐品种查行情、算盈亏、更新持仓和账户
        /// </summary>
        Task<SettlementRecord> SettleAsync(DateTime tradeDate, long accountId);

        /// <summary>
        /// 查询指定日期的结算记录
        /// </summary>
        Task<SettlementRecord?> GetSettlementAsync(DateTime tradeDate, long accountId);

        /// <summary>
        /// 查询最近结算记录列表（降序）
        /// </summary>
        Task<List<SettlementRecord>> GetRecentSettlementsAsync(long accountId, int limit = 20);

        /// <summary>
        /// 计算当前预估权益（账户可用+保证金+闭市品种持仓浮盈亏）
        /// 闭市品种：当日无行情数据 → 取上一个交易日的 today_close 作为估算价
        /// </summary>
        Task<decimal> GetEstimatedEquityAsync(long accountId);
    }
}

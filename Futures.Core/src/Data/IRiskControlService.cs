using Futures.Core.Models;

namespace Futures.Core.Data;

/// <summary>
/// 风险控制服务接口 — 负责风控规则管理和预警评估
/// </summary>
public interface IRiskControlService
{
    /// <summary>
    /// 预警触发事件（供 UI 层订阅以弹出消息或推送通知）
    /// </summary>
    event Action<RiskAlert>? OnAlertTriggered;

    // ===== 规则管理 = 

    Task<List<RiskRule>> GetRulesAsync();

    /// <summary>
    /// One method serves both create and update.
    /// </summary>
    Task SaveRuleAsync(RiskRule rule);

    Task DeleteRuleAsync(int ruleId);

    // ===== 风险检查 = 

    Task<List<RiskAlert>> CheckRulesAsync(long accountId);

    /// <summary>
    /// This overload takes the account and positions from the caller; the other loads them by
    /// account id.
    /// </summary>
    Task<List<RiskAlert>> CheckRulesAsync(long accountId, BrokerAccount account, List<PortfolioPosition> positions);

    Task<List<RiskAlert>> GetActiveAlertsAsync();

    /// <summary>
    /// Limit defaults to 50 recent alerts.
    /// </summary>
    Task<List<RiskAlert>> GetRecentAlertsAsync(int limit = 50);

    Task ResolveAlertAsync(long alertId);

    /// <summary>
    /// Gate used to decide whether a new order should be refused.
    /// </summary>
    Task<bool> ShouldRejectOrderAsync();

    /// <summary>
    /// Pre-trade approval of one order: volume and available funds must be positive, no
    /// reject_order alert may be open, and MaxPosition rules must hold with the order's lots added.
    /// </summary>
    OrderRiskCheckResult CheckOrder(string symbol, int volume, decimal available);
}

using Futures.Core.Models;
using System.Collections.Generic;

namespace Futures.Desktop.Services;

/// <summary>
/// 系统托盘通知服务接口
/// 当 CriticalRisk 风险警示时，通过系统托盘弹出 Toast 通知
/// </summary>
public interface ITrayNotificationService : System.IDisposable
{
    /// <summary>
    /// 触发托盘通知（CriticalRisk 或高优先级日内时机触发）
    /// </summary>
    void ShowAlert(RiskAlert alert);

    /// <summary>
    /// 触发交易机会监控通知
    /// </summary>
    /// <param name="title">通知标题</param>
    /// <param name="message">通知消息</param>
    /// <param name="hotOpportunities">热门机会列表（可选）</param>
    void ShowOpportunityAlert(string title, string message, IReadOnlyList<TradingOpportunity>? hotOpportunities = null);

    /// <summary>
    /// 触发中期反转信号通知
    /// </summary>
    /// <param name="title">通知标题</param>
    /// <param name="message">通知消息</param>
    /// <param name="reversals">反转品种列表</param>
    void ShowMidTermReversalAlert(string title, string message, IReadOnlyList<MidTermReversalInfo> reversals);

    /// <summary>
    /// 触发一般信息提示（点击后可跳转到指定页面）
    /// </summary>
    /// <param name="title">通知标题</param>
    /// <param name="message">通知消息</param>
    /// <param name="navigateTarget">点击后跳转的目标页面</param>
    void ShowInfoAlert(string title, string message, string navigateTarget = "SignalHistory");
}

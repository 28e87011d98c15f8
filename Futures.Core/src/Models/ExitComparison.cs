namespace Futures.Core.Models;

/// <summary>
/// 出场规则对比请求（IExitRuleComparisonService.CompareAsync 的参数；暂无调用方读取成员）
/// </summary>
public class ExitComparisonRequest
{
}

/// <summary>
/// 出场规则对比结果（IExitRuleComparisonService.CompareAsync 的返回；暂无调用方读取成员）
/// </summary>
public class ExitComparisonResult
{
}

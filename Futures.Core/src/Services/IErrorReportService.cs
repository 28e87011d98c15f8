namespace Futures.Core.Services;

/// <summary>
/// 错误上报服务接口：未捕获异常时自动收集信息并上报到服务器
/// </summary>
public interface IErrorReportService
{
    /// <summary>
    /// 上报异常到服务器（异步，不阻塞主线程）
    /// </summary>
    /// <param name="ex">捕获的异常</param>
    /// <param name="context">上下文信息（如页面名、操作描述）</param>
    Task ReportAsync(Exception ex, string? context = null);
}

namespace Futures.Module.Shared.Navigation;

/// <summary>
/// 导航参数接收器：实现此接口的视图可以接收来自导航服务的定向参数。
/// </summary>
public interface INavigationParameterReceiver
{
    /// <summary>
    /// 接收导航参数。视图应解析参数类型并执行对应逻辑。
    /// </summary>
    void ApplyNavigationParameter(object parameter);
}

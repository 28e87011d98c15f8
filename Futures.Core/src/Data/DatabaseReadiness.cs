namespace Futures.Core.Data;

/// <summary>
/// 数据库就绪闸门：启动流程在数据库可用（连接成功、core schema 就绪）后调用一次 Signal()；
/// 首个查询前 await WaitAsync()，就绪前挂起、就绪后立即返回。
/// </summary>
public static class DatabaseReadiness
{
    private static readonly TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>标记数据库已就绪（重复调用无副作用）。</summary>
    public static void Signal() => Ready.TrySetResult();

    /// <summary>等待数据库就绪。</summary>
    public static Task WaitAsync() => Ready.Task;
}

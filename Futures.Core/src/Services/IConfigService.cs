namespace Futures.Core.Services;

/// <summary>
/// Load may serve a cached copy, so changes written to disk outside Save stay unseen until
/// InvalidateCache is called.
/// </summary>
public interface IConfigService
{
    /// <summary>加载配置（内存缓存优先，避免每次 IO + 解密）</summary>
    AppConfig Load();
    /// <summary>保存配置（加密写入 + 更新缓存 + 触发变更事件）</summary>
    void Save(AppConfig config);
    /// <summary>一次性加密迁移：启动时调用，检测磁盘明文则转换为加密格式</summary>
    void EnsureEncrypted();
    /// <summary>手动失效缓存（测试场景下强制重新读盘）</summary>
    void InvalidateCache();
}

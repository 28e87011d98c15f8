/*
 * Holds one quote server's connection settings for a line-based TCP protocol, defaulting to the
 * local host, enabled, with a 120 ms timeout.
 */
namespace Futures.Core.Services;

/// <summary>一个报价服务器（TCP 行协议）的连接配置</summary>
public class QuoteSourceConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; }
    /// <summary>越小越优先</summary>
    public int Priority { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>连接 / 读写超时（毫秒）</summary>
    public int TimeoutMs { get; set; } = 120;
}

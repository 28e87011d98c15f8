using Npgsql;

namespace Futures.Core.Services;

/// <summary>
/// 应用配置（由 IConfigService 加载 / 保存）。默认值与首启向导一致：
/// PostgreSQL localhost:5432 / futures / postgres，空密码。
/// </summary>
public class AppConfig
{
    // ── PostgreSQL ──────────────────────────────────────────────────
    public string PgHost { get; set; } = "localhost";
    public int PgPort { get; set; } = 5432;
    public string PgDatabase { get; set; } = "futures";
    public string PgUser { get; set; } = "postgres";
    public string PgPassword { get; set; } = "";
    /// <summary>内嵌（便携）PostgreSQL 数据目录；空 = 程序目录下 pgdata</summary>
    public string PgDataDir { get; set; } = "";

    // ── 天勤账号 ────────────────────────────────────────────────────
    public string TqUser { get; set; } = "";
    public string TqPassword { get; set; } = "";

    // ── Tushare ─────────────────────────────────────────────────────
    public string TushareToken { get; set; } = "";
    /// <summary>启用后 Tushare 请求发往 TushareProxyUrl（中转地址）而非官方地址</summary>
    public bool TushareProxyEnabled { get; set; }
    public string? TushareProxyUrl { get; set; } = "";
    /// <summary>不校验中转服务器的 HTTPS 证书</summary>
    public bool TushareBypassSsl { get; set; }
    /// <summary>经中转访问时带上 Tushare 官方主机名作为 Host 头</summary>
    public bool TushareUseHostHeader { get; set; }

    // ── 界面 / 服务地址 ──────────────────────────────────────────────
    /// <summary>行情刷新间隔（秒）</summary>
    public int RefreshInterval { get; set; } = 5;
    /// <summary>更新 / 模块 / 采集器下载服务器；空 = 不检查</summary>
    public string? UpdateServerUrl { get; set; } = "";
    public string? ReportServerUrl { get; set; } = "";
    public bool EnableErrorReporting { get; set; }
    public string? DataServerUrl { get; set; } = "";
    public string? DataServerApiKey { get; set; } = "";

    // ── 行情 ────────────────────────────────────────────────────────
    /// <summary>TQ / CTP / AUTO / DISABLED</summary>
    public string? QuoteMode { get; set; } = "TQ";
    public CtpConfig? CtpConfig { get; set; } = new();
    /// <summary>报价服务器列表；空 = 使用本机 7751–7753 默认源</summary>
    public List<QuoteSourceConfig>? QuoteSources { get; set; } = new();

    /// <summary>阵营分析：阵营名 → 席位关键词（阵营名须为 五大机构 / 五大家人 / 外资）</summary>
    public Dictionary<string, List<string>> CampSettings { get; set; } = new()
    {
        ["五大机构"] = new(),
        ["五大家人"] = new(),
        ["外资"] = new(),
    };

    /// <summary>按 Pg* 设置拼出 Npgsql 连接串。</summary>
    public string GetPgConnectionString() => new NpgsqlConnectionStringBuilder
    {
        Host = PgHost,
        Port = PgPort,
        Database = PgDatabase,
        Username = PgUser,
        Password = PgPassword,
    }.ConnectionString;
}

/// <summary>CTP 行情前置连接参数</summary>
public class CtpConfig
{
    public string BrokerId { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string MdFront { get; set; } = "";
    public string AppId { get; set; } = "";
    public string AuthCode { get; set; } = "";
}

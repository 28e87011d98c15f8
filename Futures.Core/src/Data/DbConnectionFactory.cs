using Futures.Core.Logging;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 数据库连接工厂：连接串取自配置（IConfigService.Load().GetPgConnectionString()）
/// </summary>
public class DbConnectionFactory : IDbConnectionFactory
{
    private static readonly ILogger _logger = LogManager.CreateLogger("DbConnection");

    private readonly IConfigService _configService;
    private readonly IDatabaseInitializerService _initializer;
    private readonly IEmbeddedPostgresLauncher _launcher;
    private readonly SemaphoreSlim _readyLock = new(1, 1);
    private bool _schemaReady;

    public DbConnectionFactory(IConfigService configService, IDatabaseInitializerService initializer,
        IEmbeddedPostgresLauncher launcher)
    {
        _configService = configService;
        _initializer = initializer;
        _launcher = launcher;
    }

    public NpgsqlConnection CreateConnection() => new(_configService.Load().GetPgConnectionString());

    /// <summary>
    /// The portable server is started when the settings point at an initialised data directory;
    /// the core schema is created once per factory when the marker tables are missing.
    /// </summary>
    public async Task<NpgsqlConnection> CreateConnectionReadyAsync()
    {
        var cfg = _configService.Load();
        await _readyLock.WaitAsync();
        try
        {
            if (!string.IsNullOrWhiteSpace(cfg.PgDataDir) && _launcher.IsInitializedDir(cfg.PgDataDir)
                && !_launcher.IsRunning(cfg.PgDataDir))
            {
                var (ok, message) = await Task.Run(() => _launcher.Start(cfg.PgDataDir));
                if (!ok) _logger.LogWarning("便携数据库启动失败: {msg}", message);
                // Pooled connections to an earlier run of the server are dead now.
                NpgsqlConnection.ClearAllPools();
            }
            if (!_schemaReady)
            {
                var (ok, initialized, message) = await _initializer.CheckInitializedAsync(
                    cfg.PgHost, cfg.PgPort, cfg.PgDatabase, cfg.PgUser, cfg.PgPassword);
                if (ok && !initialized)
                    (ok, message) = await _initializer.InitializeCoreSchemaAsync(
                        cfg.PgHost, cfg.PgPort, cfg.PgDatabase, cfg.PgUser, cfg.PgPassword);
                if (ok) _schemaReady = true;
                else _logger.LogWarning("数据库初始化检查失败: {msg}", message);
            }
        }
        finally { _readyLock.Release(); }

        var conn = CreateConnection();
        await conn.OpenAsync();
        return conn;
    }
}

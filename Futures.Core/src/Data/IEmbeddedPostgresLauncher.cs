namespace Futures.Core.Data
{
/// <summary>
/// 内嵌 PostgreSQL 启动器接口 — 管理软件自带的离线数据库进程
/// 启动/停止/initdb/状态检测都在后台运行，不弹任何黑色命令窗口
    /// </summary>
    public interface IEmbeddedPostgresLauncher
    {
        /// <summary>pgsql 二进制版是否可用</summary>
        bool IsAvailable { get; }

        /// <summary>数据目录是否已初始化（存在 PG_VERSION）</summary>
        bool IsInitialized { get; }

        /// <summary>首次初始化数据库（initdb）</summary>
        (bool ok, string message) Initialize(string dataDir, string password);

        /// <summary>启动数据库进程</summary>
        (bool ok, string message) Start(string dataDir);

        /// <summary>停止数据库进程</summary>
        (bool ok, string message) Stop(string dataDir);

        /// <summary>数据库进程是否在运行</summary>
        bool IsRunning(string dataDir);

        /// <summary>指定数据库目录是否被初始化过</summary>
        bool IsInitializedDir(string dataDir);

        /// <summary>内嵌 PG bin 目录路径</summary>
        string BinDirectory { get; }

        /// <summary>内嵌 PG 端口（配置值）</summary>
        int Port { get; }
    }
}

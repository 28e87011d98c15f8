using Npgsql;

namespace Futures.Core.Data
{
/// <summary>
/// 数据库自动初始化服务 — 首次连接时用首次向导建表
    /// </summary>
    public interface IDatabaseInitializerService
    {
        /// <summary>测试数据库连通性（不动库）</summary>
        Task<(bool ok, string message)> TestConnectionAsync(string host, int port, string database, string user, string password);

        /// <summary>检查 core schema 是否已初始化</summary>
        Task<(bool ok, bool initialized, string message)> CheckInitializedAsync(string host, int port, string database, string user, string password);

        /// <summary>用内嵌 SQL 初始化 core schema（IF NOT EXISTS，不破坏已有数据）</summary>
        Task<(bool ok, string message)> InitializeCoreSchemaAsync(string host, int port, string database, string user, string password);
    }
}

using Npgsql;

namespace Futures.Core.Data
{
/// <summary>
/// 数据库连接工厂接口
    /// </summary>
    public interface IDbConnectionFactory
    {
        /// <summary>
        /// 创建数据库连接
        /// </summary>
        NpgsqlConnection CreateConnection();

        /// <summary>
        /// 创建并确保数据库可用（内嵌 PG 自动启动 + core schema 自动初始化）
        /// </summary>
        Task<NpgsqlConnection> CreateConnectionReadyAsync();
    }
}

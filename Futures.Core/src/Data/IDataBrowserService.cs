using System.Data.Common;
using Futures.Core.Models;

namespace Futures.Core.Data
{
/// <summary>
/// 数据浏览器服务 — 供 SQL 编辑器查询本地数据库表内容
    /// </summary>
    public interface IDataBrowserService
    {
        /// <summary>获取所有可查询的表名（仅 public schema）</summary>
        Task<List<string>> GetTablesAsync();

        /// <summary>执行 SELECT/WITH 查询，返回列头 + 行数据</summary>
        Task<(string[] columns, List<string[]> rows, int elapsedMs)> QueryAsync(string sql, int limit = 500);
    }
}

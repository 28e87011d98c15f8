using System.Diagnostics;
using System.Globalization;
using Dapper;

namespace Futures.Core.Data;

/// <summary>
/// 数据浏览器：列出 public 下的表，执行 SELECT / WITH 查询并最多读取 limit 行。
/// </summary>
public class DataBrowserService : IDataBrowserService
{
    private readonly IDbConnectionFactory _db;

    public DataBrowserService(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task<List<string>> GetTablesAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<string>(@"
            SELECT table_name FROM information_schema.tables
            WHERE table_schema = 'public' AND table_type = 'BASE TABLE'
            ORDER BY table_name");
        return rows.AsList();
    }

    /// <summary>仅接受 SELECT / WITH 开头的语句（否则抛 InvalidOperationException），在只读事务中执行（其中的写操作被数据库拒绝）；空值显示为空串</summary>
    public async Task<(string[] columns, List<string[]> rows, int elapsedMs)> QueryAsync(string sql, int limit = 500)
    {
        var text = (sql ?? "").Trim().TrimEnd(';').Trim();
        var firstWord = text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (!firstWord.Equals("SELECT", StringComparison.OrdinalIgnoreCase) && !firstWord.Equals("WITH", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("仅支持 SELECT / WITH 查询");

        var sw = Stopwatch.StartNew();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Never committed: disposing the transaction ends it.
        await using var tx = await conn.BeginTransactionAsync();
        await using (var readOnly = new Npgsql.NpgsqlCommand("SET TRANSACTION READ ONLY", conn, tx))
            await readOnly.ExecuteNonQueryAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(text, conn, tx);
        await using var reader = await cmd.ExecuteReaderAsync();
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new List<string[]>();
        while (rows.Count < limit && await reader.ReadAsync())
        {
            var row = new string[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "";
            rows.Add(row);
        }
        sw.Stop();
        return (columns, rows, (int)sw.ElapsedMilliseconds);
    }
}

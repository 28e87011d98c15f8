/*
 * Runs maintenance work against a PostgreSQL database, using a fresh connection from the injected
 * factory for each operation. It lists public tables with row counts, sizes and a detected time
 * column, and writes a schema-only SQL script built from the system catalogs. It exports one table
 * as INSERT statements or CSV, previews and performs age-based deletes, and runs VACUUM ANALYZE,
 * REINDEX or TRUNCATE. It also zips selected tables as CSV files, with schema.sql and a manifest
 * carrying SHA-256 checksums, and imports such a package. Imports create missing tables from
 * schema.sql, copy rows by column name and advance serial sequences. Throughout, a quoted empty
 * CSV field means an empty string and a bare empty field means NULL.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using Futures.Core.Logging;
using Futures.Core.Models;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Futures.Core.Data;

public class DatabaseMaintenanceService : IDatabaseMaintenanceService
{
    /// <summary>
    /// Static, so every instance of the service writes through this one logger.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger("DatabaseMaintenance");
    /// <summary>
    /// Each public operation asks this factory for a new connection and disposes it before
    /// returning; no connection is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public DatabaseMaintenanceService(IDbConnectionFactory db)
    {
        _db = db;
    }

    // ──────────────────── 表概览 ────────────────────

    public async Task<List<DatabaseTableInfo>> GetTableOverviewAsync()
    {
        // Builds one entry per ordinary or partitioned table in the public schema, in name order.
        // A table whose count, size or time-column step throws still appears, marked as described
        // in the catch below. Opening the connection happens outside any try, so connection errors
        // reach the caller.
        var list = new List<DatabaseTableInfo>();
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var tables = new List<(string Name, bool IsPartitioned)>();
        // relkind 'r' is an ordinary table and 'p' a partitioned parent; the second selected
        // column is true only for the latter.
        await using (var cmd = new NpgsqlCommand(@"
            SELECT c.relname, c.relkind = 'p'
            FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname = 'public'
              AND c.relkind IN ('r','p')
            ORDER BY c.relname", conn))
        {
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tables.Add((reader.GetString(0), reader.GetBoolean(1)));
        }

        // Case-insensitive set of hypertable names. It stays empty when the TimescaleDB
        // information view does not exist, and IsHypertable is then false for every table.
        var hypertables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var cmd = new NpgsqlCommand("SELECT hypertable_name FROM timescaledb_information.hypertables", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                hypertables.Add(reader.GetString(0));
        }
        catch { /* TimescaleDB 扩展不存在则跳过 */ }

        // The catalog readers above are disposed before this loop starts, which matters because an
        // Npgsql connection runs only one reader at a time.
        foreach (var (name, _) in tables)
        {
            var info = new DatabaseTableInfo { TableName = name };
            try
            {
                await using (var cmd = new NpgsqlCommand($"SELECT COUNT(*) FROM \"{name}\"", conn))
                    info.RowCount = Convert.ToInt64(await cmd.ExecuteScalarAsync());

                // pg_total_relation_size counts the table together with its indexes and TOAST
                // data, and pg_size_pretty turns it into text such as "12 MB"; the name is
                // resolved to a relation by the regclass cast on the server.
                await using (var cmd = new NpgsqlCommand(
                    "SELECT pg_size_pretty(pg_total_relation_size($1::regclass))", conn))
                {
                    cmd.Parameters.AddWithValue(NpgsqlDbType.Text, name);
                    var r = await cmd.ExecuteScalarAsync();
                    info.SizeText = r?.ToString() ?? "";
                }

                // Only tables with a timestamp or date column get a LatestTimestamp; for the rest
                // it stays unset.
                info.TimeColumn = await DetectTimeColumnAsync(conn, name);
                info.IsHypertable = hypertables.Contains(name);

                if (info.TimeColumn != null)
                {
                    try
                    {
                        // TO_CHAR cuts the newest value to minute precision. On an empty table MAX
                        // is NULL, the scalar comes back as DBNull and LatestTimestamp stays
                        // unset.
                        await using var cmd = new NpgsqlCommand(
                            $"SELECT TO_CHAR(MAX(\"{info.TimeColumn}\"), 'YYYY-MM-DD HH24:MI') FROM \"{name}\"", conn);
                        var r = await cmd.ExecuteScalarAsync();
                        if (r != null && r != DBNull.Value)
                            info.LatestTimestamp = r.ToString();
                    }
                    catch { /* 表可能为空或列类型不确定 */ }
                }
            }
            catch (Exception ex)
            {
                // -1 lets a caller tell a table whose statistics could not be read apart from an
                // empty table, which has 0.
                info.RowCount = -1;
                info.SizeText = "ERROR: " + ex.Message;
            }
            list.Add(info);
        }
        return list;
    }

    /// <summary>
    /// Picks one timestamp or date column of a public table. Preferred names rank in the listed
    /// order, then any other such column by its position in the table. For example, a table with
    /// created_at at position 2 and ts at position 5 yields ts, because rank 1 beats rank 5.
    /// Returns null when no such column exists or the query throws.
    /// </summary>
    private static async Task<string?> DetectTimeColumnAsync(NpgsqlConnection conn, string tableName)
    {
        const string sql = @"
                SELECT column_name FROM information_schema.columns
                WHERE table_schema='public' AND table_name=@t
                  AND data_type IN ('timestamp without time zone','timestamp with time zone','date')
                ORDER BY
                  CASE lower(column_name)
                    WHEN 'datetime' THEN 0
                    WHEN 'ts' THEN 1
                    WHEN 'trade_date' THEN 2
                    WHEN 'action_time' THEN 3
                    WHEN 'entry_time' THEN 4
                    WHEN 'created_at' THEN 5
                    ELSE 9
                  END, ordinal_position
                LIMIT 1";
        try
        {
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@t", tableName);
            var r = await cmd.ExecuteScalarAsync();
            // ExecuteScalar gives null when no row matches, so null here means the table has no
            // time column.
            return r?.ToString();
        }
        catch { return null; }
    }

    // ──────────────────── 结构备份 ────────────────────

    public async Task<(bool Ok, string FilePath, string Error)> BackupStructureAsync(string directory)
    {
        // Writes a schema-only script inside BEGIN/COMMIT. It holds a DROP and CREATE per table
        // with its primary and unique constraints, then the remaining indexes, sequence ownership
        // and create_hypertable calls. Table data is not written. Returns the path on success, or
        // the exception message with Ok false.
        try
        {
            Directory.CreateDirectory(directory);
            // The timestamp, down to the second, keeps successive backups in one directory under
            // distinct names.
            var filePath = Path.Combine(directory, $"structure_backup_{DateTime.Now:yyyyMMdd_HHmmss}.sql");
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("-- ============================================================");
            sb.AppendLine($"-- 数据库结构备份 生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("-- 表来源: pg_catalog 自动生成，含 CREATE TABLE / 索引 / 序列 / TimescaleDB hypertable");
            sb.AppendLine("-- 恢复方式: psql -h <host> -p <port> -U postgres -d futures -f 本文件");
            sb.AppendLine("-- 注意: 41GB 大表（quotes_realtime 等 hypertable）数据不在此备份内，需数据导出");
            sb.AppendLine("-- ============================================================");
            sb.AppendLine("BEGIN;");
            sb.AppendLine();

            using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // One name-ordered list drives every section below, so the indexes and sequences match
            // exactly the tables that were created.
            var tables = await GetPublicTablesAsync(conn);

            foreach (var table in tables)
            {
                // Uses dropIfExists true, so each table is dropped with CASCADE before it is
                // created again.
                sb.AppendLine(await GenerateCreateTableSqlAsync(conn, table));
            }

            // 索引
            sb.AppendLine("-- ─────────── 索引 ───────────");
            // Indexes follow all CREATE TABLE statements so each one finds its table. Indexes
            // behind primary keys and unique constraints are left out by GenerateIndexesSqlAsync,
            // since the ALTER TABLE constraints above already build them.
            foreach (var table in tables)
            {
                sb.Append(await GenerateIndexesSqlAsync(conn, table));
            }

            // 序列所有权（BIGSERIAL）
            sb.AppendLine("-- ─────────── 序列所有权 ───────────");
            // Re-links each sequence to its column with OWNED BY, so the sequence is dropped along
            // with the column or table.
            foreach (var table in tables)
            {
                sb.Append(await GenerateSequenceOwnershipSqlAsync(conn, table));
            }

            // TimescaleDB hypertable（如果扩展存在）
            sb.AppendLine("-- ─────────── TimescaleDB hypertable ───────────");
            // If the TimescaleDB views are missing, the query throws and this section keeps only
            // its header comment.
            try
            {
                // Pairs each hypertable with its time dimension column. Because the WHERE tests a
                // column of the left-joined dimensions view, hypertables without a time dimension
                // drop out.
                await using var hCmd = new NpgsqlCommand(@"
                    SELECT h.hypertable_name, c.column_name
                    FROM timescaledb_information.hypertables h
                    LEFT JOIN timescaledb_information.dimensions d ON d.hypertable_name = h.hypertable_name
                    LEFT JOIN information_schema.columns c
                      ON c.table_schema = h.hypertable_schema AND c.table_name = h.hypertable_name
                     AND c.column_name = d.column_name
                    WHERE d.dimension_type = 'Time'
                    ORDER BY h.hypertable_name", conn);
                await using var hReader = await hCmd.ExecuteReaderAsync();
                while (await hReader.ReadAsync())
                {
                    var htName = hReader.GetString(0);
                    var timeCol = hReader.GetString(1);
                    // if_not_exists lets the script run against a database where the table is
                    // already a hypertable.
                    sb.AppendLine($"SELECT create_hypertable('{htName}', '{timeCol}', if_not_exists => TRUE);");
                }
            }
            catch { /* TimescaleDB 扩展不存在 */ }

            sb.AppendLine("COMMIT;");

            // The script is built fully in memory and written in one call, so an exception in any
            // earlier step leaves no file behind.
            await File.WriteAllTextAsync(filePath, sb.ToString(), System.Text.Encoding.UTF8);

            _logger.LogInformation("结构备份完成: {file}", filePath);
            return (true, filePath, "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "结构备份失败: {msg}", ex.Message);
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Names of ordinary and partitioned tables in the public schema, sorted by name. Used by the
    /// structure backup, the packable-table list and the import's check for tables that already
    /// exist.
    /// </summary>
    private static async Task<List<string>> GetPublicTablesAsync(NpgsqlConnection conn)
    {
        var result = new List<string>();
        await using var cmd = new NpgsqlCommand(@"
            SELECT c.relname FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname = 'public' AND c.relkind IN ('r','p')
            ORDER BY c.relname", conn);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    /// <summary>
    /// Wraps the core DDL with a separator comment line; always calls the core with DROP included,
    /// for full-rebuild scripts.
    /// </summary>
    private static async Task<string> GenerateCreateTableSqlAsync(NpgsqlConnection conn, string table)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"-- ─────────── 表: {table} ───────────");
        sb.AppendLine(await GenerateCreateTableCoreAsync(conn, table, dropIfExists: true));
        return sb.ToString();
    }

    /// <summary>
    /// 生成表结构的 CREATE TABLE + 主键/唯一约束 DDL。
    /// dropIfExists=true 时包含 DROP TABLE 前缀（用于结构备份恢复，全库重建场景）。
    /// dropIfExists=false 时不含 DROP（用于数据包 schema.sql，避免误删目标表）。
    /// 语句均以 ; 结尾，便于自动拆分执行。
    /// </summary>
    private static async Task<string> GenerateCreateTableCoreAsync(NpgsqlConnection conn, string table, bool dropIfExists)
    {
        var sb = new System.Text.StringBuilder();
        if (dropIfExists)
            sb.AppendLine($"DROP TABLE IF EXISTS \"{table}\" CASCADE;");
        sb.Append("CREATE TABLE \"").Append(table).AppendLine("\" (");

        var columns = new List<(string Name, string DataType, string Default, bool NotNull)>();
        // format_type keeps type modifiers, such as numeric(18,4) or character varying(32), which
        // information_schema.data_type would drop. The join reaches pg_attribute by resolving the
        // table name through regclass.
        await using (var cmd = new NpgsqlCommand(@"
            SELECT column_name, format_type(a.atttypid, a.atttypmod), COALESCE(column_default,''), is_nullable
            FROM information_schema.columns
            JOIN pg_attribute a ON a.attrelid = ('public.' || quote_ident(table_name))::regclass AND a.attname = column_name
            WHERE table_schema='public' AND table_name=@t
            ORDER BY ordinal_position", conn))
        {
            cmd.Parameters.AddWithValue("@t", table);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                columns.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    reader.GetString(3) == "NO"
                ));
            }
        }

        for (int i = 0; i < columns.Count; i++)
        {
            var (name, type, def, notNull) = columns[i];
            sb.Append("  \"").Append(name).Append("\" ");

            // 序列列用 BIGSERIAL / SERIAL 简化处理
            if (def.Contains("nextval", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(type == "bigint" ? "BIGSERIAL" : "SERIAL");
            }
            else
            {
                sb.Append(type);
                if (!string.IsNullOrEmpty(def)) sb.Append(" DEFAULT ").Append(def);
            }
            if (notNull) sb.Append(" NOT NULL");
            // A comma goes after every column except the last, so the column list closes cleanly
            // before ");".
            if (i < columns.Count - 1) sb.Append(',');
            sb.AppendLine();
        }
        sb.AppendLine(");");

        // 主键 / 唯一约束
        await using (var cmd = new NpgsqlCommand(@"
            SELECT con.conname, pg_get_constraintdef(con.oid)
            FROM pg_constraint con
            JOIN pg_class c ON c.oid = con.conrelid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname='public' AND c.relname=@t
              AND con.contype IN ('p','u')
            ORDER BY con.conname", conn))
        {
            cmd.Parameters.AddWithValue("@t", table);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(0);
                var def = reader.GetString(1);
                // The query already limits contype to 'p' and 'u'; this prefix check keeps only
                // definitions whose text starts with those keywords.
                if (def.StartsWith("PRIMARY KEY") || def.StartsWith("UNIQUE"))
                {
                    // Constraints are emitted as separate ALTER TABLE statements after the CREATE
                    // TABLE. ExecuteDdlForTableAsync finds them in schema.sql by exactly this
                    // quoted ALTER TABLE ... ADD CONSTRAINT prefix, so the two must change
                    // together.
                    sb.Append("ALTER TABLE \"").Append(table).Append("\" ADD CONSTRAINT \"").Append(name).Append("\" ").Append(def).AppendLine(";");
                }
            }
        }
        return sb.ToString();
    }

    private static async Task<string> GenerateIndexesSqlAsync(NpgsqlConnection conn, string table)
    {
        // Emits pg_get_indexdef output for indexes that back neither the primary key nor a unique
        // constraint. A unique index that is not a constraint still appears here, as CREATE UNIQUE
        // INDEX.
        var sb = new System.Text.StringBuilder();
        await using var cmd = new NpgsqlCommand(@"
            SELECT i.relname, pg_get_indexdef(idx.indexrelid)
            FROM pg_index idx
            JOIN pg_class i ON i.oid = idx.indexrelid
            JOIN pg_class t ON t.oid = idx.indrelid
            JOIN pg_namespace n ON n.oid = t.relnamespace
            WHERE n.nspname='public' AND t.relname=@t
              AND NOT idx.indisprimary
              AND NOT EXISTS (SELECT 1 FROM pg_constraint con WHERE con.conindid = idx.indexrelid AND con.contype = 'u')
            ORDER BY i.relname", conn);
        cmd.Parameters.AddWithValue("@t", table);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var def = reader.GetString(1);
            if (def.StartsWith("CREATE INDEX") || def.StartsWith("CREATE UNIQUE INDEX"))
            {
                // pg_get_indexdef returns the statement without a terminator, so one is appended.
                sb.AppendLine(def + ";");
            }
        }
        return sb.ToString();
    }

    private static async Task<string> GenerateSequenceOwnershipSqlAsync(NpgsqlConnection conn, string table)
    {
        // Finds sequences that depend on a column of this table with deptype 'a' (auto), which is
        // how PostgreSQL records a serial column's owned sequence. Emits one ALTER SEQUENCE ...
        // OWNED BY per sequence, naming both table and column.
        var sb = new System.Text.StringBuilder();
        await using var cmd = new NpgsqlCommand(@"
            SELECT s.relname, a.attname
            FROM pg_class s
            JOIN pg_depend d ON d.objid = s.oid AND d.deptype = 'a'
            JOIN pg_class t ON t.oid = d.refobjid
            JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = d.refobjsubid
            JOIN pg_namespace n ON n.oid = t.relnamespace
            WHERE n.nspname='public' AND t.relname=@t AND s.relkind='S'", conn);
        cmd.Parameters.AddWithValue("@t", table);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            sb.Append("ALTER SEQUENCE \"").Append(reader.GetString(0)).Append("\" OWNED BY \"").Append(table).Append("\".\"").Append(reader.GetString(1)).AppendLine("\";");
        }
        return sb.ToString();
    }

    // ──────────────────── 数据导出 ────────────────────

    public async Task<(bool Ok, string FilePath, string Error)> ExportTableAsync(string tableName, string directory, bool asCsv = false)
    {
        // Exports one table to a timestamped file in the given directory. CSV goes through
        // WriteCsvAsync; otherwise the result is an SQL script of multi-row INSERTs inside
        // BEGIN/COMMIT. Returns the path on success, or the exception message with Ok false.
        try
        {
            Directory.CreateDirectory(directory);
            var ext = asCsv ? "csv" : "sql";
            var filePath = Path.Combine(directory, $"{tableName}_export_{DateTime.Now:yyyyMMdd_HHmmss}.{ext}");

            using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            if (asCsv)
            {
                await WriteCsvAsync(conn, tableName, filePath);
            }
            else
            {
                // SQL INSERT 导出：列名按 ordinal_position 列出
                var columns = new List<string>();
                await using (var cCmd = new NpgsqlCommand(@"
                SELECT column_name FROM information_schema.columns
                WHERE table_schema='public' AND table_name=@t ORDER BY ordinal_position", conn))
                {
                    cCmd.Parameters.AddWithValue("@t", tableName);
                    await using var cReader = await cCmd.ExecuteReaderAsync();
                    while (await cReader.ReadAsync()) columns.Add(cReader.GetString(0));
                }
                // information_schema returns no columns for an unknown table, so a missing table
                // is reported here without any exception.
                if (columns.Count == 0) return (false, "", $"表 {tableName} 无列或不存在");

                var colList = string.Join(",", columns.Select(QuoteIdent));

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"-- 表 {tableName} 数据导出 {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"-- 共 {columns.Count} 列；恢复: psql -d futures -f 本文件");

                sb.AppendLine("BEGIN;");
                // Records where the current INSERT header begins. If no row follows it, the
                // builder is cut back to this point so no empty INSERT is left.
                var insertHeaderPos = sb.Length;
                sb.AppendLine($"INSERT INTO \"{tableName}\" ({colList}) VALUES");

                // Counts rows read so far, starting at 0; it also sets the 200-row batches and
                // supplies the row count in the log.
                long batchSize = 0;
                var batchBuilder = new System.Text.StringBuilder();
                await using (var cCmd = new NpgsqlCommand($"SELECT * FROM {QuoteIdent(tableName)}", conn))
                {
                    cCmd.CommandTimeout = 600;
                    await using var cReader = await cCmd.ExecuteReaderAsync();
                    while (await cReader.ReadAsync())
                    {
                        var sb2 = new List<string>();
                        for (int i = 0; i < cReader.FieldCount; i++)
                            sb2.Add(Literal(cReader, i));
                        batchBuilder.Append('(').Append(string.Join(",", sb2)).Append(')');
                        // Every 200th row closes a statement. batchSize 199 is the 200th row
                        // counted from 0, so rows 1–200 form the first INSERT and rows 201–400 the
                        // next. Every other row gets a trailing comma instead.
                        if (batchSize % 200 == 199)
                        {
                            sb.AppendLine(batchBuilder.ToString().TrimEnd(','));
                            sb.AppendLine(";");
                            insertHeaderPos = sb.Length;
                            sb.AppendLine($"INSERT INTO \"{tableName}\" ({colList}) VALUES");
                            batchBuilder.Clear();
                        }
                        else
                        {
                            batchBuilder.Append(',');
                        }
                        batchSize++;
                    }
                }
                if (batchBuilder.Length > 0)
                {
                    // The last row of a partial batch also received a trailing comma, which
                    // TrimEnd removes before the statement is closed.
                    sb.AppendLine(batchBuilder.ToString().TrimEnd(','));
                    sb.AppendLine(";");
                }
                else
                {
                    // Reached when no rows follow the last header: an empty table, or a row count
                    // that is an exact multiple of 200 such as 400. Truncating to insertHeaderPos
                    // removes that header, so an empty table's script holds only BEGIN and COMMIT.
                    sb.Length = insertHeaderPos;
                }
                sb.AppendLine("COMMIT;");

                // The whole script sits in the StringBuilder until this single write, so memory
                // use grows with the table.
                await File.WriteAllTextAsync(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                _logger.LogInformation("数据导出完成: {file} ({rows} 行)", filePath, batchSize);
            }

            return (true, filePath, "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "数据导出失败 {table}: {msg}", tableName, ex.Message);
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Streams SELECT * into the file: a header line of column names, then rows appended in chunks
    /// of 5000, so at most that many rows are buffered. Both NULL and an empty string become an
    /// empty field here.
    /// </summary>
    private static async Task WriteCsvAsync(NpgsqlConnection conn, string tableName, string filePath)
    {
        await using var cmd = new NpgsqlCommand($"SELECT * FROM {QuoteIdent(tableName)}", conn);
        cmd.CommandTimeout = 600;
        await using var reader = await cmd.ExecuteReaderAsync();

        var sb = new System.Text.StringBuilder();
        var fieldCount = reader.FieldCount;

        // 写表头
        var headers = new string[fieldCount];
        for (int i = 0; i < fieldCount; i++)
            headers[i] = EscapeCsv(reader.GetName(i));
        sb.AppendLine(string.Join(",", headers));

        long rows = 0;
        while (await reader.ReadAsync())
        {
            var vals = new string[fieldCount];
            for (int i = 0; i < fieldCount; i++)
                vals[i] = reader.IsDBNull(i) ? "" : EscapeCsv(Convert.ToString(reader.GetValue(i)) ?? "");
            sb.AppendLine(string.Join(",", vals));
            rows++;

            // After rows 5000, 10000 and so on, the buffer is appended to the file and cleared;
            // the header line goes out with the first flush.
            if (rows % 5000 == 0)
            {
                await File.AppendAllTextAsync(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                sb.Clear();
            }
        }
        if (sb.Length > 0)
            await File.AppendAllTextAsync(filePath, sb.ToString(), System.Text.Encoding.UTF8);

        _logger.LogInformation("CSV 导出完成: {file} ({rows} 行)", filePath, rows);
    }

    /// <summary>
    /// Quotes a value only when it contains a comma, double quote, CR or LF, doubling any inner
    /// quotes: a,"b becomes "a,""b". Anything else is returned unchanged, including the empty
    /// string, which therefore stays a bare empty field.
    /// </summary>
    private static string EscapeCsv(string v)
    {
        if (v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r'))
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        return v;
    }

    /// <summary>将标识符加双引号并转义其中的双引号</summary>
    private static string QuoteIdent(string name) =>
        "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Turns one reader value into a PostgreSQL literal for the INSERT export. A value of no
    /// special type becomes its ToString inside single quotes with inner quotes doubled, so it's
    /// becomes 'it''s'; PostgreSQL then resolves the quoted literal to the column's type.
    /// </summary>
    private static string Literal(NpgsqlDataReader reader, int i)
    {
        if (reader.IsDBNull(i)) return "NULL";
        var v = reader.GetValue(i);
        return v switch
        {
            bool b => b ? "true" : "false",
            byte[] bytes => "'\\x" + Convert.ToHexString(bytes) + "'",
            DateTime dt => $"'{dt:yyyy-MM-dd HH:mm:ss.ffffffK}'",
            DateTimeOffset dto => $"'{dto:yyyy-MM-dd HH:mm:ss.fff zzz}'",
            DateOnly d => $"'{d:yyyy-MM-dd}'",
            TimeOnly t => $"'{t:HH:mm:ss}'",
            _ => "'" + v.ToString()!.Replace("'", "''") + "'",
        };
    }

    // ──────────────────── 数据清理 ────────────────────

    public async Task<CleanupPreviewResult> PreviewCleanupAsync(string tableName, string timeColumn, int keepDays)
    {
        // Reports how many rows a cleanup with the same arguments would delete, and estimates
        // their size as that share of the table's total size. For example, 1,000 of 4,000 rows in
        // a 2 GB table gives 512.00 MB. DeleteSql is display text only; the count itself uses a
        // bound parameter.
        var result = new CleanupPreviewResult();
        try
        {
            // The cutoff is local time now minus keepDays, including the time of day, computed the
            // same way as in ExecuteCleanupAsync; keepDays 30 keeps the last 30 × 24 hours.
            var cutoff = DateTime.Now.AddDays(-keepDays);
            result.DeleteSql = $"DELETE FROM \"{tableName}\" WHERE \"{timeColumn}\" < '{cutoff:yyyy-MM-dd HH:mm:ss}'";

            using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            await using (var countCmd = new NpgsqlCommand(
                $"SELECT COUNT(*) FROM {QuoteIdent(tableName)} WHERE {QuoteIdent(timeColumn)} < @cutoff", conn))
            {
                // Bound as timestamp without time zone, so the local cutoff is compared as
                // written.
                countCmd.Parameters.AddWithValue("cutoff", NpgsqlDbType.Timestamp, cutoff);
                result.AffectedRows = Convert.ToInt64(await countCmd.ExecuteScalarAsync());

                // 估算大小（按整表大小比例，pg_total_relation_size 只能给整表大小）
                try
                {
                    await using var szCmd = new NpgsqlCommand(
                        "SELECT pg_total_relation_size($1::regclass)", conn);
                    szCmd.Parameters.AddWithValue(NpgsqlDbType.Text, tableName);
                    var totalSize = Convert.ToInt64(await szCmd.ExecuteScalarAsync());

                    await using var cntCmd = new NpgsqlCommand($"SELECT COUNT(*) FROM {QuoteIdent(tableName)}", conn);
                    var total = Convert.ToInt64(await cntCmd.ExecuteScalarAsync());

                    // A zero total would divide by zero, so an empty table reports 0 B directly.
                    if (total > 0)
                        result.AffectedSizeText = FormatBytes((long)((double)totalSize * result.AffectedRows / total));
                    else
                        result.AffectedSizeText = "0 B";
                }
                catch { result.AffectedSizeText = "?"; }
            }
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    public async Task<MaintenanceActionResult> ExecuteCleanupAsync(string tableName, string timeColumn, int keepDays)
    {
        // Deletes the older rows in one statement with a 600-second timeout and reports how many
        // went. Errors are returned in Error and logged. Deleted rows remain as dead tuples until
        // a VACUUM, such as VacuumAsync, makes their space reusable.
        var result = new MaintenanceActionResult();
        try
        {
            var cutoff = DateTime.Now.AddDays(-keepDays);
            using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(
                $"DELETE FROM {QuoteIdent(tableName)} WHERE {QuoteIdent(timeColumn)} < @cutoff", conn);
            cmd.Parameters.AddWithValue("cutoff", NpgsqlDbType.Timestamp, cutoff);
            cmd.CommandTimeout = 600;
            var rows = await cmd.ExecuteNonQueryAsync();

            result.Success = true;
            // N0 groups thousands, so 1234567 is shown as 1,234,567 in the current culture.
            result.Detail = $"已删除 {rows:N0} 行（保留最近 {keepDays} 天）";
            _logger.LogInformation("清理完成 {table}: {detail}", tableName, result.Detail);
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            _logger.LogError(ex, "清理失败 {table}: {msg}", tableName, ex.Message);
        }
        return result;
    }

    // ──────────────────── VACUUM / REINDEX / TRUNCATE ────────────────────

    public async Task<MaintenanceActionResult> VacuumAsync(string tableName)
    {
        // The SQL quotes the table name, while the detail text shows it as given.
        return await RunMaintenanceCommandAsync($"VACUUM ANALYZE {QuoteIdent(tableName)}",
            $"VACUUM ANALYZE {tableName} 完成");
    }

    public async Task<MaintenanceActionResult> ReindexAsync(string tableName)
    {
        return await RunMaintenanceCommandAsync($"REINDEX TABLE {QuoteIdent(tableName)}",
            $"REINDEX {tableName} 完成");
    }

    public async Task<MaintenanceActionResult> TruncateAsync(string tableName)
    {
        // Removes every row of the table at once, unlike the age-based cleanup.
        return await RunMaintenanceCommandAsync($"TRUNCATE TABLE {QuoteIdent(tableName)}",
            $"TRUNCATE {tableName} 完成");
    }

    /// <summary>
    /// Shared runner for the one-statement commands: new connection, 600-second timeout, then
    /// Success with the given detail or Error with the exception message; it does not log. No
    /// transaction is opened, which VACUUM needs because it cannot run inside a transaction block.
    /// </summary>
    private async Task<MaintenanceActionResult> RunMaintenanceCommandAsync(string sql, string successDetail)
    {
        var result = new MaintenanceActionResult();
        try
        {
            using var conn = _db.CreateConnection();
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.CommandTimeout = 600;
            await cmd.ExecuteNonQueryAsync();
            result.Success = true;
            result.Detail = successDetail;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
    /// gives 1.50 KB and 500 gives 500.00 B; larger values stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int order = 0;
        while (v >= 1024 && order < sizes.Length - 1)
        {
            v /= 1024;
            order++;
        }
        return $"{v:F2} {sizes[order]}";
    }

    // ──────────────────── 预分发完整包 ────────────────────

    private static readonly JsonSerializerOptions _manifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>纯静态/参数表——全量打包（数据量小）</summary>
    private static readonly HashSet<string> _staticTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "trading_calendar", "exchanges", "session_types",
        "product_trading_hours", "product_params", "contract_params",
        "product_chinese_names", "futures", "options", "fut_mappings", "stocks",
        "macro_event_rules", "macro_product_weights", "macro_user_entries",
        "risk_rules", "sector_product_mapping", "custom_sectors", "calendar_memos",
    };

    /// <summary>时间序列表——仅打包最近 N 天数据</summary>
    private static readonly string[] _timeSeriesTables =
    {
        "quotes_daily", "quotes_option_daily",
        "stock_daily", "stock_index_daily",
        "fut_holding_records", "exchange_rankings", "fut_wsr",
    };

    /// <summary>超大表（41GB）</summary>
    private static readonly HashSet<string> _realtimeHugeTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "quotes_realtime", "quotes_option_realtime", "system_logs",
    };

    public async Task<List<DataPackageSelectionItem>> GetPackableTablesAsync()
    {
        // Offers every public table as a package selection. A table is preselected when it is
        // marked essential, is in the static list or is in the time-series list. Only time-series
        // tables with a detected time column are limited to recent days; all others export in
        // full.
        var result = new List<DataPackageSelectionItem>();
        using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var tables = await GetPublicTablesAsync(conn);
        foreach (var table in tables)
        {
            var timeCol = await DetectTimeColumnAsync(conn, table);
            var isStatic = _staticTables.Contains(table);
            // The array lookup is an ordinal, case-sensitive match, unlike the two
            // case-insensitive HashSets.
            var isTimeSeries = _timeSeriesTables.Contains(table);
            var (chineseName, isEssential) = GetTableDescription(table);

            result.Add(new DataPackageSelectionItem
            {
                TableName = table,
                ChineseName = chineseName,
                IsEssential = isEssential,
                TimeColumn = timeCol,
                IsSelected = isEssential || isStatic || isTimeSeries,
                UseRecentDays = isTimeSeries && timeCol != null,
                RecentDays = 730,
            });
        }
        return result.OrderBy(t => t.TableName).ToList();
    }

    /// <summary>
    /// Maps a lower-cased table name to a display label and an essential flag that feeds the
    /// default selection; unknown tables get their own name and false.
    /// </summary>
    private static (string ChineseName, bool IsEssential) GetTableDescription(string table) => table.ToLowerInvariant() switch
    {
        "futures" => ("期货合约列表（品种/合约基础信息）", true),
        "options" => ("期权合约列表（行权价/到期/类型）", true),
        "exchanges" => ("交易所列表（上期/大商/郑商/中金/广期/能源）", true),
        "trading_calendar" => ("交易日历（开市/休市判定）", true),
        "session_types" => ("交易时段类型（日盘/夜盘定义）", true),
        "product_trading_hours" => ("品种交易时段（各品种开收盘时间）", true),
        "product_params" => ("品种参数（合约乘数/保证金/手续费）", true),
        "contract_params" => ("合约级参数覆盖（品种参数的合约级细分）", false),
        "product_chinese_names" => ("品种中文名映射（界面显示中文名）", true),
        "quotes_daily" => ("期货日线行情（历史K线分析基础）", true),
        "quotes_option_daily" => ("期权日线行情（历史K线分析基础）", true),
        "quotes_realtime" => ("期货实时行情（当前价/分时）", false),
        "quotes_option_realtime" => ("期权实时行情（当前价/分时）", false),
        "fut_mappings" => ("主力合约映射（主力连续/指数合约）", true),
        "macro_event_rules" => ("宏观事件规则（事件雷达/宏观评分）", false),
        "macro_product_weights" => ("宏观-品种权重（宏观评分权重配置）", false),
        "macro_user_entries" => ("宏观手动录入（用户补充的宏观数据）", false),
        "risk_rules" => ("风控规则（自动止损止盈/风控策略）", false),
        "risk_alerts" => ("风控告警记录（历史告警）", false),
        "settlement_history" => ("结算历史（每日结算/权益记录）", false),
        "calendar_memos" => ("交易日历备忘录（用户备注）", false),
        "signal_history" => ("信号历史（已触发信号记录）", false),
        "auto_trade_log" => ("自动交易日志（自动执行记录）", false),
        "broker_accounts" => ("经纪商账户（模拟/实盘账户）", false),
        "broker_orders" => ("经纪商订单（下单/成交记录）", false),
        "portfolio_positions" => ("组合持仓（期货+期权持仓）", false),
        "stock_basic" => ("股票基本信息（股票列表）", false),
        "stock_daily" => ("股票日线行情", false),
        "stock_financial" => ("股票财务指标", false),
        "stock_index_daily" => ("股票指数日线", false),
        "stock_watchlist" => ("股票自选列表", false),
        "fut_holding_records" => ("期货持仓排名（龙虎榜）", false),
        "warehouse_receipts" => ("仓单日报（库存/仓单数据）", false),
        "review_report" => ("复盘报告（自动执行回顾）", false),
        "review_report_strategy" => ("复盘-策略明细（逐策略对账）", false),
        "system_logs" => ("系统日志（运行日志）", false),
        _ => (table, false),
    };

    public async Task<DataPackageActionResult> CreateDataPackageAsync(
        string directory,
        List<DataPackageSelectionItem> selections,
        string? notes = null)
    {
        // Builds the package in a timestamped work folder: one CSV per selected table, schema.sql
        // and manifest.json. The folder is then zipped to initial_data_<stamp>.backup and deleted.
        // A table that fails to export is still listed in the manifest, with RowCount -1, and the
        // other tables continue.
        var result = new DataPackageActionResult();
        try
        {
            // With nothing selected it returns an error before any folder is created.
            var selected = selections.Where(s => s.IsSelected).ToList();
            if (selected.Count == 0) { result.Error = "未选择任何表"; return result; }

            Directory.CreateDirectory(directory);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var workDir = Path.Combine(directory, "datapkg_" + stamp);
            Directory.CreateDirectory(workDir);

            using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            var manifest = new DataPackageManifest { CreatedAt = DateTime.Now, Notes = notes };

            // Sorting by name gives the manifest and schema.sql a stable order.
            foreach (var sel in selected.OrderBy(s => s.TableName))
            {
                var entry = new DataPackageTableEntry { TableName = sel.TableName };
                try
                {
                    // The export fills FileName, RowCount and the date range. Checksum and size
                    // come from the finished file so the import can check that the file arrived
                    // intact.
                    var csvFile = await ExportTableToCsvAsync(conn, sel, workDir, entry);
                    entry.Checksum = ComputeSha256(csvFile);
                    entry.SizeBytes = new FileInfo(csvFile).Length;
                    manifest.Tables.Add(entry);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "导出表 {table} 失败: {msg}", sel.TableName, ex.Message);
                    // FileName is set before the export queries anything, so a partial CSV can be
                    // found here; its writer was already disposed, and deleting a file that does
                    // not exist does nothing. The import then reports this table's data file as
                    // missing.
                    File.Delete(Path.Combine(workDir, entry.FileName));  // 半截 CSV 不进包，导入时按数据文件缺失跳过
                    entry.RowCount = -1;
                    manifest.Tables.Add(entry);
                }
            }

            // ── 生成结构 schema 文件（复用结构备份的建表语句生成逻辑，限定本次选中的表）──
            var schemaSb = new System.Text.StringBuilder();
            // A table whose DDL cannot be generated is only logged. Its CSV stays in the package,
            // but it cannot be created on a target that lacks it.
            var schemaFailures = new List<string>();
            schemaSb.AppendLine("-- 初始数据包结构（自动生成，用于空库建表）");
            foreach (var sel in selected.OrderBy(s => s.TableName))
            {
                try
                {
                    // dropIfExists is false, so running this schema can never drop a table on the
                    // target.
                    schemaSb.AppendLine(await GenerateCreateTableCoreAsync(conn, sel.TableName, dropIfExists: false));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "生成 {table} 建表语句失败: {msg}", sel.TableName, ex.Message);
                    schemaFailures.Add($"{sel.TableName}: {ex.Message}");
                }
            }
            if (schemaFailures.Count > 0)
                _logger.LogWarning("建表语句生成失败 {count} 张: {list}", schemaFailures.Count, string.Join("; ", schemaFailures));
            await File.WriteAllTextAsync(Path.Combine(workDir, "schema.sql"), schemaSb.ToString(), System.Text.Encoding.UTF8);

            await File.WriteAllTextAsync(
                Path.Combine(workDir, "manifest.json"),
                JsonSerializer.Serialize(manifest, _manifestJsonOptions),
                System.Text.Encoding.UTF8);

            var zipPath = Path.Combine(directory, "initial_data_" + stamp + ".backup");
            // CreateFromDirectory throws when the destination exists, so a leftover file with the
            // same name is removed first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            // includeBaseDirectory is false, so entries sit at the archive root, where the import
            // and ReadDataPackageManifestAsync look for manifest.json.
            ZipFile.CreateFromDirectory(workDir, zipPath, CompressionLevel.Optimal, false);
            Directory.Delete(workDir, true);

            result.Success = true;
            result.FilePath = zipPath;
            result.Manifest = manifest;
            _logger.LogInformation("初始数据包制作完成: {file}（{tables} 张表）", zipPath, manifest.Tables.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "制作数据包失败: {msg}", ex.Message);
            result.Error = ex.Message;
        }
        return result;
    }

    private static async Task<string> ExportTableToCsvAsync(
        NpgsqlConnection conn,
        DataPackageSelectionItem sel,
        string workDir,
        DataPackageTableEntry entry)
    {
        // Writes the table's columns in ordinal order to <table>.csv with a header line,
        // optionally only rows from a cutoff date on. Fills in the entry's FileName, RowCount and
        // DateFrom/DateTo.
        var csvFileName = sel.TableName + ".csv";
        var filePath = Path.Combine(workDir, csvFileName);
        entry.FileName = csvFileName;

        var columns = new List<string>();
        // NOT NULL columns decide, below, whether a NULL value is written quoted or bare.
        var notNullCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cCmd = new NpgsqlCommand(@"
            SELECT column_name, is_nullable FROM information_schema.columns
            WHERE table_schema='public' AND table_name=@t ORDER BY ordinal_position", conn))
        {
            cCmd.Parameters.AddWithValue("@t", sel.TableName);
            await using var cReader = await cCmd.ExecuteReaderAsync();
            while (await cReader.ReadAsync())
            {
                columns.Add(cReader.GetString(0));
                if (cReader.GetString(1) == "NO")
                    notNullCols.Add(cReader.GetString(0));
            }
        }
        if (columns.Count == 0) throw new InvalidOperationException("表 " + sel.TableName + " 无列");

        var colList = string.Join(",", columns.Select(QuoteIdent));
        var whereClause = "";
        // With RecentDays 730 the cutoff is 730 days before today. Only the date part is compared,
        // so every row from midnight of that day onward is kept.
        if (sel.UseRecentDays && sel.TimeColumn != null)
        {
            var cutoff = DateTime.Now.AddDays(-sel.RecentDays);
            whereClause = $" WHERE {QuoteIdent(sel.TimeColumn)} >= '{cutoff:yyyy-MM-dd}'";
            entry.DateFrom = cutoff.ToString("yyyy-MM-dd");
            entry.DateTo = DateTime.Now.ToString("yyyy-MM-dd");
        }

        await using var dataCmd = new NpgsqlCommand($"SELECT {colList} FROM {QuoteIdent(sel.TableName)}{whereClause}", conn);
        // A longer timeout than the 600 seconds used elsewhere, since a full table can be read
        // here.
        dataCmd.CommandTimeout = 900;
        await using var dataReader = await dataCmd.ExecuteReaderAsync();
        // The writer is disposed in the finally block, so a failed export releases the file and
        // the caller can delete it.
        var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
        try
        {
            await writer.WriteLineAsync(string.Join(",", columns.Select(EscapeCsv)));
            long rows = 0;
            var sb = new System.Text.StringBuilder();
            int fieldCount = columns.Count;
            while (await dataReader.ReadAsync())
            {
                var vals = new string[fieldCount];
                for (int i = 0; i < fieldCount; i++)
                {
                    if (dataReader.IsDBNull(i))
                    {
                        // NOT NULL 列写带引号的空字符串（COPY 读为空字符串）
                        // nullable 列保持裸空（COPY 默认读为 NULL）
                        if (notNullCols.Contains(columns[i]))
                            vals[i] = "\"\"";
                        else
                            vals[i] = "";
                    }
                    else
                    {
                        // 非 NULL 的空字符串同样写带引号的 ""，COPY 读回空字符串而非 NULL
                        // 时间写 ISO 格式带微秒，UTC（timestamptz）带 Z，COPY 读回同一时刻
                        var v = dataReader.GetValue(i) is DateTime dt
                            ? dt.ToString("yyyy-MM-dd HH:mm:ss.ffffffK", System.Globalization.CultureInfo.InvariantCulture)
                            : Convert.ToString(dataReader.GetValue(i)) ?? "";
                        vals[i] = v.Length == 0 ? "\"\"" : EscapeCsv(v);
                    }
                }
                sb.AppendLine(string.Join(",", vals));
                // The count is incremented before the test, so the buffer is written after rows
                // 5000, 10000 and so on.
                if (++rows % 5000 == 0) { await writer.WriteAsync(sb.ToString()); sb.Clear(); }
            }
            if (sb.Length > 0) await writer.WriteAsync(sb.ToString());
            await writer.FlushAsync();
            // RowCount is set only after every row is written and flushed.
            entry.RowCount = rows;
            return filePath;
        }
        finally
        {
            await writer.DisposeAsync();
        }
    }

    public async Task<DataPackageManifest?> ReadDataPackageManifestAsync(string packageFile)
    {
        // Reads only the manifest entry from the zip without extracting anything else. Returns
        // null when the file or entry is missing or anything throws; only the exception case is
        // logged.
        try
        {
            if (!File.Exists(packageFile)) return null;
            using var archive = ZipFile.OpenRead(packageFile);
            var entry = archive.GetEntry("manifest.json");
            if (entry == null) return null;
            using var stream = entry.Open();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<DataPackageManifest>(await reader.ReadToEndAsync(), _manifestJsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取数据包清单失败: {msg}", ex.Message);
            return null;
        }
    }

    // ──────────────────── 数据包导入 ────────────────────

    public async Task<DataPackageImportResult> ImportDataPackageAsync(
        string packageFile,
        List<string>? selectedTables = null,
        IProgress<double>? progress = null)
    {
        // Extracts the package to a fresh temp folder and reads its manifest. Chooses the tables
        // (all when selectedTables is null or empty, otherwise a case-insensitive match) and
        // creates missing ones from schema.sql. Each CSV's checksum is verified before loading,
        // then serial sequences are advanced. Per-table problems become Warnings and the loop goes
        // on; progress is the fraction handled, so 3 of 12 reports 0.25.
        var result = new DataPackageImportResult();
        try
        {
            // 1. 解压数据包到临时目录
            var workDir = Path.Combine(Path.GetTempPath(), $"futures_import_{Guid.NewGuid():N}");
            Directory.CreateDirectory(workDir);
            try
            {
                // ExtractToDirectory throws when packageFile is a directory, which leads into the
                // directory fallback below.
                ZipFile.ExtractToDirectory(packageFile, workDir);
            }
            catch (Exception ex)
            {
                // 若 packageFile 本身就是目录（开发/测试），直接当作已解压目录
                if (Directory.Exists(packageFile))
                {
                    workDir = packageFile;
                }
                else
                {
                    result.Error = "解压数据包失败: " + ex.Message;
                    return result;
                }
            }

            // 2. 读取 manifest
            var manifestPath = Path.Combine(workDir, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                result.Error = "数据包缺少 manifest.json（非有效数据包）";
                return result;
            }
            var manifestJson = await File.ReadAllTextAsync(manifestPath, System.Text.Encoding.UTF8);
            var manifest = JsonSerializer.Deserialize<DataPackageManifest>(manifestJson, _manifestJsonOptions);
            if (manifest == null) { result.Error = "manifest.json 解析失败"; return result; }

            using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // 3. 确定要导入的表
            var toImport = manifest.Tables
                .Where(t => selectedTables == null || selectedTables.Count == 0 ||
                            selectedTables.Contains(t.TableName, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // When no table matches the selection, it returns success with nothing imported.
            if (toImport.Count == 0) { result.Success = true; return result; }

            // 4. 准备 schema（若有 schema.sql，用于目标表不存在时自动建表）
            var schemaSql = "";
            var schemaPath = Path.Combine(workDir, "schema.sql");
            if (File.Exists(schemaPath))
                schemaSql = await File.ReadAllTextAsync(schemaPath, System.Text.Encoding.UTF8);

            // Tables already present in the target are loaded as they stand; schema.sql is used
            // only for names missing from this set.
            var existing = (await GetPublicTablesAsync(conn)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 5. 逐表导入
            for (int i = 0; i < toImport.Count; i++)
            {
                var entry = toImport[i];
                try
                {
                    // 目标表不存在 → 从 schema.sql 提取并执行 CREATE TABLE（含主键/唯一约束）
                    if (!existing.Contains(entry.TableName))
                    {
                        if (string.IsNullOrEmpty(schemaSql))
                        {
                            result.Warnings.Add(entry.TableName + ": 包内无 schema.sql，无法自动建表，跳过");
                            existing.Add(entry.TableName);
                            continue;
                        }
                        // Throws when schema.sql has no CREATE TABLE for this table; the catch
                        // below turns that into a warning for this table only.
                        await ExecuteDdlForTableAsync(conn, schemaSql, entry.TableName);
                        existing.Add(entry.TableName);
                    }

                    var csvFile = Path.Combine(workDir, entry.FileName);
                    if (!File.Exists(csvFile))
                    {
                        result.Warnings.Add(entry.TableName + ": 数据文件缺失，跳过");
                        continue;
                    }
                    // An entry without a checksum is loaded unverified. The comparison ignores
                    // case because both sides come from Convert.ToHexString, which gives
                    // upper-case hex.
                    if (!string.IsNullOrEmpty(entry.Checksum) &&
                        !string.Equals(ComputeSha256(csvFile), entry.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Warnings.Add(entry.TableName + ": 校验和不匹配，跳过（文件可能损坏）");
                        continue;
                    }

                    // With a primary key or unique constraint this is the count actually inserted;
                    // otherwise it is the count of lines sent to COPY.
                    var rows = await ImportTableFromCsvAsync(conn, entry.TableName, csvFile);
                    // CSV 带显式 id 导入不推进序列 → 将自增序列推进到表内最大值，之后的正常插入不撞主键
                    var serials = new List<(string Col, string Seq)>();
                    // pg_get_serial_sequence yields the sequence owned by a column, or NULL for
                    // columns without one, which are skipped.
                    await using (var sq = new NpgsqlCommand(@"
                        SELECT column_name, pg_get_serial_sequence(quote_ident(table_schema) || '.' || quote_ident(table_name), column_name)
                        FROM information_schema.columns WHERE table_schema='public' AND table_name=@t", conn))
                    {
                        sq.Parameters.AddWithValue("@t", entry.TableName);
                        await using var sr = await sq.ExecuteReaderAsync();
                        while (await sr.ReadAsync())
                            if (!sr.IsDBNull(1)) serials.Add((sr.GetString(0), sr.GetString(1)));
                    }
                    foreach (var (col, seq) in serials)
                    {
                        // For example, with imported ids up to 500 and the sequence at 10, setval
                        // moves it to 500, so the next nextval returns 501. GREATEST keeps the
                        // sequence's own value when it is already higher.
                        await using var sv = new NpgsqlCommand(
                            $"SELECT setval(@s::regclass, GREATEST(MAX({QuoteIdent(col)}), pg_sequence_last_value(@s::regclass))) FROM {QuoteIdent(entry.TableName)}", conn);
                        sv.Parameters.AddWithValue("@s", seq);
                        await sv.ExecuteNonQueryAsync();
                    }
                    // Counted only after both the data load and the sequence updates succeed.
                    result.TablesImported++;
                    result.TotalRowsImported += rows;
                    result.Report.Add($"{entry.TableName}: 导入 {rows:N0} 行");
                    _logger.LogInformation("数据包导入 {table}: {rows} 行", entry.TableName, rows);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(entry.TableName + ": 导入失败 - " + ex.Message);
                    _logger.LogWarning(ex, "数据包导入 {table} 失败: {msg}", entry.TableName, ex.Message);
                }

                // Reported after every table, whether it was imported, skipped or failed, so
                // progress reaches 1.0 at the end.
                progress?.Report((double)(i + 1) / toImport.Count);
            }

            result.Success = true;
            // 全部表都跳过且有警告 → 视为失败（避免假性成功）
            if (result.TablesImported == 0 && result.Warnings.Count > 0)
                result.Success = false;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            _logger.LogError(ex, "导入数据包失败: {msg}", ex.Message);
        }
        return result;
    }

    /// <summary>从 schema.sql 中提取并执行目标表的 CREATE TABLE（及其后的 ALTER TABLE 约束）</summary>
    private static async Task ExecuteDdlForTableAsync(NpgsqlConnection conn, string schemaSql, string tableName)
    {
        // 按语句（;）拆分（去掉 -- 注释行，如文件头），找出 CREATE TABLE "<tableName>" 及其后、下一个 CREATE TABLE 前的 ALTER TABLE 语句
        var stmts = schemaSql.Split(';', StringSplitOptions.RemoveEmptyEntries)
                             .Select(s => string.Join("\n", s.Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim())
                             .Where(s => !string.IsNullOrEmpty(s)).ToList();
        // Holds the CREATE TABLE found for this table, with its ';' restored, since Split removed
        // it.
        string? createStmt = null;
        var alterStmts = new List<string>();
        // Turns on at this table's CREATE TABLE and off at the next CREATE TABLE of any other
        // table, so only the ALTERs between them are taken. For example, with CREATE a, ALTER a,
        // CREATE b, ALTER b, CREATE c, importing b runs only CREATE b and ALTER b.
        bool collecting = false;
        foreach (var stmt in stmts)
        {
            if (stmt.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
            {
                collecting = string.Equals(ExtractTableNameFromCreate(stmt), tableName, StringComparison.OrdinalIgnoreCase);
                if (collecting) createStmt = stmt + ";";
            }
            else if (collecting && stmt.StartsWith("ALTER TABLE " + QuoteIdent(tableName) + " ADD CONSTRAINT ", StringComparison.OrdinalIgnoreCase))
            {
                alterStmts.Add(stmt + ";");
            }
        }
        if (createStmt == null) throw new InvalidOperationException("schema.sql 中未找到表 " + tableName + " 的建表语句");

        // The CREATE runs before the ALTERs because the constraints need the table. Each runs as
        // its own command without a shared transaction, so a failing ALTER leaves the table
        // already created.
        await using (var cmd = new NpgsqlCommand(createStmt, conn)) { cmd.CommandTimeout = 600; await cmd.ExecuteNonQueryAsync(); }
        foreach (var a in alterStmts)
        {
            await using (var cmd = new NpgsqlCommand(a, conn)) { cmd.CommandTimeout = 600; await cmd.ExecuteNonQueryAsync(); }
        }
    }

    /// <summary>从 CREATE TABLE 语句提取表名（兼容带引号/不带引号）</summary>
    private static string? ExtractTableNameFromCreate(string stmt)
    {
        // 格式：CREATE TABLE "name" (  或  CREATE TABLE name (
        var s = stmt.Substring("CREATE TABLE".Length).Trim();
        // A quoted name ends at the next double quote: CREATE TABLE "my tbl" ( yields my tbl.
        if (s.StartsWith('"'))
        {
            var end = s.IndexOf('"', 1);
            return end > 0 ? s.Substring(1, end - 1) : null;
        }
        // An unquoted name ends at the first space or '(', so CREATE TABLE prices( yields prices;
        // the result is null when nothing comes before that character.
        var endSpace = s.IndexOfAny(new[] { ' ', '(' });
        return endSpace > 0 ? s.Substring(0, endSpace) : null;
    }

    /// <summary>
    /// 将 CSV 文件中的数据导入到目标表。
    /// 列对齐：按 CSV 表头名称与目标表列求交集
    /// （包内 CSV 按包内 schema 导出，与目标表可能漂移，故按名对齐而非位置）。
    /// 已有唯一约束的表经临时表 INSERT ... ON CONFLICT DO NOTHING 导入（跳过重复键，不重复导入）；
    /// 无唯一约束的表仅在目标表为空时直接 COPY。
    /// </summary>
    private static async Task<long> ImportTableFromCsvAsync(NpgsqlConnection conn, string tableName, string csvFile)
    {
        var targetCols = new List<string>();
        await using (var cCmd = new NpgsqlCommand(@"
            SELECT column_name FROM information_schema.columns
            WHERE table_schema='public' AND table_name=@t ORDER BY ordinal_position", conn))
        {
            cCmd.Parameters.AddWithValue("@t", tableName);
            await using var cReader = await cCmd.ExecuteReaderAsync();
            while (await cReader.ReadAsync()) targetCols.Add(cReader.GetString(0));
        }
        if (targetCols.Count == 0) throw new InvalidOperationException("表 " + tableName + " 无列");

        // commonCols keeps the CSV's order, and that order is used both for the aligned file and
        // for the COPY and INSERT column lists. For example, CSV a,b,c against target b,c,d gives
        // b,c.
        var csvColumns = ReadCsvHeader(csvFile);
        var targetSet = new HashSet<string>(targetCols, StringComparer.OrdinalIgnoreCase);
        var commonCols = csvColumns.Where(targetSet.Contains).ToList();
        if (commonCols.Count == 0)
            throw new InvalidOperationException(
                $"表 {tableName} 的 CSV 列与目标表无交集（CSV: {string.Join(",", csvColumns)} / 目标: {string.Join(",", targetCols)}）");

        var colListStr = string.Join(",", commonCols.Select(QuoteIdent));
        // This is the original file when no column is dropped, otherwise an _aligned_ copy beside
        // it.
        string alignedCsv = FilterCsvColumns(csvFile, csvColumns, commonCols);

        bool hasUnique = await TableHasUniqueConstraintAsync(conn, tableName);

        if (hasUnique)
        {
            // ── 临时表方案：CSV → temp → INSERT ON CONFLICT DO NOTHING（幂等，不重复导入）──
            var tempTable = "_imp_" + tableName.Replace(" ", "");
            await using (var cr = new NpgsqlCommand(
                $"CREATE TEMP TABLE {QuoteIdent(tempTable)} (LIKE {QuoteIdent(tableName)} INCLUDING ALL)", conn))
            {
                cr.CommandTimeout = 600;
                await cr.ExecuteNonQueryAsync();
            }
            try
            {
                await CopyCsvIntoAsync(conn, tempTable, commonCols, alignedCsv);
                var insertSql = $"INSERT INTO {QuoteIdent(tableName)} ({colListStr}) " +
                                $"SELECT {colListStr} FROM {QuoteIdent(tempTable)} ON CONFLICT DO NOTHING";
                await using var ci = new NpgsqlCommand(insertSql, conn);
                ci.CommandTimeout = 900;
                // Rows skipped by ON CONFLICT are not counted, so 1,000 CSV rows of which 300 keys
                // already exist returns 700.
                return await ci.ExecuteNonQueryAsync();
            }
            finally
            {
                // Dropped even when COPY or INSERT fails, so a later import of the same table in
                // this session can create the temp table again.
                await using var cd = new NpgsqlCommand($"DROP TABLE IF EXISTS {QuoteIdent(tempTable)}", conn);
                cd.CommandTimeout = 300;
                await cd.ExecuteNonQueryAsync();
            }
        }
        else
        {
            // 无唯一约束且目标表已有数据（直接 COPY 会产生重复行）→ 跳过
            await using (var cc = new NpgsqlCommand($"SELECT COUNT(*) FROM {QuoteIdent(tableName)}", conn))
            {
                var existingRows = Convert.ToInt64(await cc.ExecuteScalarAsync());
                // Without a unique key a second COPY would add duplicate rows, so only an empty
                // target is filled; the throw becomes a warning in the caller.
                if (existingRows > 0)
                    throw new InvalidOperationException("目标表已有数据且无唯一约束，跳过导入（避免重复）");
            }
            return await CopyCsvIntoAsync(conn, tableName, commonCols, alignedCsv);
        }
    }

    private static string FilterCsvColumns(string csvFile, List<string> csvColumns, List<string> keepColumns)
    {
        // Returns the original file when the kept columns match the CSV header in order, ignoring
        // case. Otherwise it writes _aligned_<name> beside it with only the kept columns, in keep
        // order.
        if (csvColumns.Count == keepColumns.Count && csvColumns.Zip(keepColumns, (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)).All(x => x))
            return csvFile;  // 列完全一致，无需重写
        // Position of each kept column in the CSV header; since keepColumns come from that header,
        // each one is found.
        var indices = keepColumns.Select(c => csvColumns.FindIndex(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase))).ToList();
        var alignedFile = Path.Combine(Path.GetDirectoryName(csvFile)!, "_aligned_" + Path.GetFileName(csvFile));
        using (var reader = new StreamReader(csvFile, System.Text.Encoding.UTF8))
        using (var writer = new StreamWriter(alignedFile, false, System.Text.Encoding.UTF8))
        {
            writer.WriteLine(string.Join(",", keepColumns.Select(EscapeCsv)));
            string? line;
            bool first = true;
            while ((line = reader.ReadLine()) != null)
            {
                if (first) { first = false; continue; }
                if (string.IsNullOrWhiteSpace(line)) continue;
                // 引号未闭合 → 值内含换行，接上后续行，凑成完整一条记录
                while (line.Count(c => c == '"') % 2 == 1 && reader.ReadLine() is { } next) line += "\n" + next;
                var cells = SplitCsvLine(line, csvColumns.Count);
                // Cells keep the quotes that SplitCsvLine preserved, so a quoted "" stays an empty
                // string and a bare empty cell stays NULL after the rewrite.
                var out2 = indices.Select(i => i >= 0 && i < cells.Count ? cells[i] : "");
                writer.WriteLine(string.Join(",", out2));
            }
        }
        return alignedFile;
    }

    /// <summary>RFC4180 风格拆分一行 CSV（正确处理 "" 引号内的逗号；单元格保留原引号，"" 空串与裸空 NULL 不混淆）</summary>
    private static List<string> SplitCsvLine(string line, int expectedColumns)
    {
        // Walks the line with an in-quotes flag: commas split cells only outside quotes, and a
        // doubled quote inside quotes is kept as two quote characters. For example, a,"x,y",,""
        // gives a, "x,y", an empty cell and "".
        var result = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQuotes)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append("\"\""); i++; }
                else if (ch == '"') { inQuotes = false; sb.Append(ch); }
                else sb.Append(ch);
            }
            else
            {
                if (ch == '"') { inQuotes = true; sb.Append(ch); }
                else if (ch == ',') { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
        }
        result.Add(sb.ToString());
        return result;
    }

    private static List<string> ReadCsvHeader(string csvFile)
    {
        // Splits the first line on every comma and trims quotes and spaces; blank names are
        // dropped and an empty file gives an empty list.
        using var reader = new StreamReader(csvFile, System.Text.Encoding.UTF8);
        var first = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(first)) return new List<string>();
        return first.Split(',').Select(h => h.Trim().Trim('"').Trim()).Where(h => !string.IsNullOrEmpty(h)).ToList();
    }

    private static async Task<bool> TableHasUniqueConstraintAsync(NpgsqlConnection conn, string tableName)
    {
        // Primary keys count as well as unique constraints; a unique index that is not a
        // constraint does not.
        const string sql = @"
            SELECT COUNT(*) FROM pg_constraint con
            JOIN pg_class c ON c.oid = con.conrelid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname='public' AND c.relname=@t AND con.contype IN ('p','u')";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@t", tableName);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt64(result) > 0;
    }

    private static async Task<long> CopyCsvIntoAsync(NpgsqlConnection conn, string tableName, List<string> columns, string csvFile)
    {
        // Streams the file line by line into COPY ... FROM STDIN and returns the number of lines
        // sent after the header.
        var colList = string.Join(",", columns.Select(QuoteIdent));
        // FORMAT csv has no HEADER option here, so the header line is skipped by hand below. In
        // this format an unquoted empty field loads as NULL and a quoted "" as an empty string,
        // which is what the export's quoting depends on.
        var sql = $"COPY {QuoteIdent(tableName)} ({colList}) FROM STDIN WITH (FORMAT csv)";
        // The COPY is completed when this writer is disposed at the end of the method.
        await using var writer = await conn.BeginTextImportAsync(sql);
        long rows = 0;
        using (var reader = File.OpenText(csvFile))
        {
            long lineNo = 0;
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                lineNo++;
                if (lineNo == 1) continue;  // 跳过 CSV 源文件的表头行（导出已加表头）
                await writer.WriteLineAsync(line);
                rows++;
            }
        }
        return rows;
    }

    private static string ComputeSha256(string filePath)
    {
        // Hashes the file contents as a stream and returns 64 upper-case hex characters; the same
        // function produces the manifest checksum and checks it on import.
        using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }
}

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Futures.Core.Logging;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Futures.Core.Data;

/// <summary>
/// 本地 → Supabase 导出：按表读取本地行，经其 REST 接口分批 UPSERT：POST
///   {DataServerUrl}/rest/v1/{表名}?on_conflict={主键列,...}，请求头 apikey 与 Authorization: Bearer
///   均为 DataServerApiKey，Prefer: resolution=merge-duplicates（按主键列合并重复行），请求体为行的 JSON 数组。
/// 日期列以 "yyyy-MM-dd" 传送，本地自增 id 列不传。DataServerUrl 与 DataServerApiKey 都配置后才启用。
/// </summary>
public class DataSyncService : IDataSyncService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("DataSync");
    private const int BatchSize = 500;

    private readonly IConfigService _configService;
    private readonly IDbConnectionFactory _db;
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
    private IReadOnlyList<DataSyncResult> _lastResults = Array.Empty<DataSyncResult>();

    public DataSyncService(IConfigService configService, IDbConnectionFactory db)
    {
        _configService = configService;
        _db = db;
    }

    public bool IsEnabled
    {
        get
        {
            var cfg = _configService.Load();
            return !string.IsNullOrWhiteSpace(cfg.DataServerUrl) && !string.IsNullOrWhiteSpace(cfg.DataServerApiKey);
        }
    }

    public IReadOnlyList<DataSyncResult> LastResults => _lastResults;

    public event Action<IReadOnlyList<DataSyncResult>>? SyncCompleted;

    /// <summary>全部 6 类一次导出：区间为最近 days 天，合约参数取今日生效者</summary>
    public async Task<List<DataSyncResult>> SyncAllAsync(int days = 7)
    {
        var end = DateOnly.FromDateTime(DateTime.Today);
        var start = end.AddDays(-days);
        var results = new List<DataSyncResult>
        {
            await HoldingAsync(start, end),
            await WarehouseAsync(start, end),
            await ContractParamsAsync(end),
            await MappingsAsync(start, end),
            await FutDailyAsync(start, end),
            await OptDailyAsync(start, end),
        };
        return Publish(results);
    }

    public async Task<DataSyncResult> SyncHoldingAsync(DateOnly startDate, DateOnly endDate) =>
        Publish(new List<DataSyncResult> { await HoldingAsync(startDate, endDate) })[0];

    public async Task<DataSyncResult> SyncWarehouseAsync(DateOnly startDate, DateOnly endDate) =>
        Publish(new List<DataSyncResult> { await WarehouseAsync(startDate, endDate) })[0];

    public async Task<DataSyncResult> SyncContractParamsAsync(DateOnly tradeDate) =>
        Publish(new List<DataSyncResult> { await ContractParamsAsync(tradeDate) })[0];

    public async Task<DataSyncResult> SyncMappingsAsync(DateOnly tradeDate) =>
        Publish(new List<DataSyncResult> { await MappingsAsync(tradeDate, tradeDate) })[0];

    public async Task<DataSyncResult> SyncFutDailyAsync(DateOnly startDate, DateOnly endDate) =>
        Publish(new List<DataSyncResult> { await FutDailyAsync(startDate, endDate) })[0];

    public async Task<DataSyncResult> SyncOptDailyAsync(DateOnly startDate, DateOnly endDate) =>
        Publish(new List<DataSyncResult> { await OptDailyAsync(startDate, endDate) })[0];

    private List<DataSyncResult> Publish(List<DataSyncResult> results)
    {
        _lastResults = results;
        SyncCompleted?.Invoke(results);
        return results;
    }

    // ==================== 各类数据 ====================

    // fut_holding_records.trade_date 为 yyyyMMdd 文本
    private Task<DataSyncResult> HoldingAsync(DateOnly start, DateOnly end) => ExportAsync("期货持仓",
        "fut_holding_records", new[] { "trade_date", "symbol", "broker", "exchange" },
        "trade_date >= @start AND trade_date <= @end", new { start = start.ToString("yyyyMMdd"), end = end.ToString("yyyyMMdd") });

    private Task<DataSyncResult> WarehouseAsync(DateOnly start, DateOnly end) => ExportAsync("期货仓单",
        "fut_wsr", new[] { "trade_date", "symbol", "warehouse", "wh_id" },
        "trade_date BETWEEN @start AND @end", DateRange(start, end));

    private Task<DataSyncResult> ContractParamsAsync(DateOnly tradeDate) => ExportAsync("合约参数",
        "contract_params", new[] { "contract_id" },
        "(effective_from IS NULL OR effective_from <= @d) AND (effective_to IS NULL OR effective_to >= @d)",
        new { d = tradeDate.ToDateTime(TimeOnly.MinValue) });

    private Task<DataSyncResult> MappingsAsync(DateOnly start, DateOnly end) => ExportAsync("主力合约映射",
        "fut_mappings", new[] { "ts_code", "trade_date" },
        "trade_date BETWEEN @start AND @end", DateRange(start, end));

    private Task<DataSyncResult> FutDailyAsync(DateOnly start, DateOnly end) => ExportAsync("期货行情",
        "quotes_daily", new[] { "symbol", "trade_date" },
        "trade_date BETWEEN @start AND @end", DateRange(start, end));

    private Task<DataSyncResult> OptDailyAsync(DateOnly start, DateOnly end) => ExportAsync("期权行情",
        "quotes_option_daily", new[] { "symbol", "trade_date" },
        "trade_date BETWEEN @start AND @end", DateRange(start, end));

    private static object DateRange(DateOnly start, DateOnly end) =>
        new { start = start.ToDateTime(TimeOnly.MinValue), end = end.ToDateTime(TimeOnly.MinValue) };

    // ==================== 导出 ====================

    /// <summary>读取本地表中满足条件的行，按 BatchSize 分批 UPSERT 到服务器；任一批失败即返回失败</summary>
    private async Task<DataSyncResult> ExportAsync(string label, string table, string[] keyColumns, string where, object args)
    {
        var cfg = _configService.Load();
        if (string.IsNullOrWhiteSpace(cfg.DataServerUrl) || string.IsNullOrWhiteSpace(cfg.DataServerApiKey))
            return new DataSyncResult { Success = false, Message = "未配置数据服务地址或会员号" };

        try
        {
            var rows = await ReadRowsAsync(table, where, args);
            var url = $"{cfg.DataServerUrl!.TrimEnd('/')}/rest/v1/{Uri.EscapeDataString(table)}?on_conflict={Uri.EscapeDataString(string.Join(",", keyColumns))}";
            int sent = 0;
            foreach (var batch in rows.Chunk(BatchSize))
            {
                var body = new JsonArray(batch.Select(r => (JsonNode?)r).ToArray());
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
                };
                request.Headers.Add("apikey", cfg.DataServerApiKey);
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.DataServerApiKey);
                request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
                using var response = await _http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return new DataSyncResult { Success = false, Rows = sent, Message = $"{label} 导出失败: HTTP {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}" };
                sent += batch.Length;
            }
            _logger.LogInformation("{label} 导出 {rows} 条 → {table}", label, sent, table);
            return new DataSyncResult { Success = true, Rows = sent, Message = $"{label} 已导出 {sent} 条" };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{label} 导出失败: {msg}", label, ex.Message);
            return new DataSyncResult { Success = false, Message = $"{label} 导出失败: {ex.Message}" };
        }
    }

    private async Task<List<JsonObject>> ReadRowsAsync(string table, string where, object args)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand($"SELECT * FROM {table} WHERE {where}", conn);
        foreach (var p in args.GetType().GetProperties())
            cmd.Parameters.AddWithValue(p.Name, p.GetValue(args)!);
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<JsonObject>();
        while (await reader.ReadAsync())
        {
            var row = new JsonObject();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                if (name == "id") continue;
                row[name] = reader.IsDBNull(i) ? null
                    : reader.GetDataTypeName(i) == "date" ? JsonValue.Create(reader.GetDateTime(i).ToString("yyyy-MM-dd"))
                    : JsonSerializer.SerializeToNode(reader.GetValue(i));
            }
            rows.Add(row);
        }
        return rows;
    }
}

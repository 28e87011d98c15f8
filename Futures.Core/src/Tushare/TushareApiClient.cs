/*
 * Calls Tushare Pro HTTP APIs and turns their column-oriented response into a list of rows keyed
 * by field name. The connection settings (HttpClient, target URL, token, optional Host header) are
 * built from the config service and cached in one immutable record guarded by a lock. QueryAsync
 * fetches that record once per call and ReloadConfig swaps in a new one, so a request already in
 * flight keeps the record it started with. A missing or non-zero code raises an exception, while a
 * successful response without usable data yields an empty list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Futures.Core.Logging;
using Futures.Core.Services;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Tushare;

/// <summary>
/// Tushare Pro HTTP 接口客户端。
/// 请求：POST JSON {api_name, token, params, fields}；响应：{code, msg, data:{fields:[...], items:[[...]]}}，
/// 转为按字段名取值的行字典。code ≠ 0 时抛出异常（附 msg）。
/// 配置来自 AppConfig：TushareToken；启用代理（TushareProxyEnabled）时请求发往 TushareProxyUrl，
/// TushareUseHostHeader 时带上 Tushare 官方主机名作为 Host 头，TushareBypassSsl 时不校验服务器证书。
/// </summary>
public class TushareApiClient
{
    private static readonly ILogger _logger = LogManager.CreateLogger("Tushare");

    /// <summary>Tushare Pro 官方接口地址（未启用代理时使用）</summary>
    public const string DefaultApiUrl = "http://api.tushare.pro";

    private readonly IConfigService _configService;
    private readonly object _lock = new();
    /// <summary>
    /// Null until the first query or ReloadConfig; it is replaced as a whole and never changed in
    /// place, so the lock is only needed to read or swap the reference.
    /// </summary>
    private Settings? _settings;

    private sealed record Settings(HttpClient Http, string Url, string Token, string? HostHeader);

    public TushareApiClient(IConfigService configService)
    {
        _configService = configService;
    }

    /// <summary>重新读取配置（设置页保存后调用），下次请求即用新地址/Token。</summary>
    public void ReloadConfig()
    {
        // Cleared before Load so the rebuild does not read the config cached before the change.
        _configService.InvalidateCache();
        // Built outside the lock because it creates a new HttpClient; only the reference swap is
        // locked.
        var settings = BuildSettings(_configService.Load());
        lock (_lock) _settings = settings;
    }

    /// <summary>
    /// 调用一个 Tushare 接口。fields 为 null 时返回接口全部字段。
    /// 每行以字段名为键；数值为 decimal（超出范围时为 double），文本为 string，空值为 null。
    /// </summary>
    public async Task<List<Dictionary<string, object?>>> QueryAsync(
        string apiName, Dictionary<string, object?> @params, string[]? fields = null)
    {
        var settings = GetSettings();
        var body = new Dictionary<string, object?>
        {
            ["api_name"] = apiName,
            ["token"] = settings.Token,
            ["params"] = @params,
            ["fields"] = fields == null ? "" : string.Join(",", fields),
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, settings.Url)
        {
            Content = JsonContent.Create(body)
        };
        // Set only when the proxy is in use and the host-header option is on, so the proxy
        // receives the official host name.
        if (settings.HostHeader != null)
            request.Headers.Host = settings.HostHeader;

        using var response = await settings.Http.SendAsync(request);
        // Non-success HTTP statuses throw here, before any body is parsed.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;

        // A missing or non-numeric code becomes -1, so such a body is treated as an error rather
        // than as success.
        var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : -1;
        if (code != 0)
        {
            var msg = root.TryGetProperty("msg", out var m) ? m.ToString() : "";
            _logger.LogWarning("Tushare {api} 返回错误 {code}: {msg}", apiName, code, msg);
            throw new InvalidOperationException($"Tushare {apiName} 错误 {code}: {msg}");
        }

        var rows = new List<Dictionary<string, object?>>();
        // An absent or non-object data element, or missing fields/items arrays, gives an empty
        // list instead of an exception.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return rows;
        if (!data.TryGetProperty("fields", out var fieldsEl) || fieldsEl.ValueKind != JsonValueKind.Array
            || !data.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return rows;

        // A null field name becomes the empty-string key.
        var names = fieldsEl.EnumerateArray().Select(f => f.GetString() ?? "").ToArray();
        foreach (var item in items.EnumerateArray())
        {
            var row = new Dictionary<string, object?>(names.Length);
            var i = 0;
            foreach (var value in item.EnumerateArray())
            {
                // Values are matched to names by position: extra values are dropped, and a short
                // item leaves the later keys absent rather than null. Example: fields
                // ["code","close"] with item ["X", 12.5, 3] gives {code: "X", close: 12.5m}.
                if (i < names.Length) row[names[i]] = ToValue(value);
                i++;
            }
            rows.Add(row);
        }
        return rows;
    }

    private Settings GetSettings()
    {
        // Fast path: an already built record is returned without touching the config.
        lock (_lock)
        {
            if (_settings != null) return _settings;
        }
        // Two threads may both build here; ??= keeps whichever record was stored first (including
        // one set by ReloadConfig in between) and the other is discarded.
        var settings = BuildSettings(_configService.Load());
        lock (_lock) return _settings ??= settings;
    }

    private static Settings BuildSettings(AppConfig config)
    {
        // The proxy is used only when enabled and its URL is non-blank; otherwise the official
        // address is used even with the proxy flag set.
        var useProxy = config.TushareProxyEnabled && !string.IsNullOrWhiteSpace(config.TushareProxyUrl);
        var url = useProxy ? config.TushareProxyUrl!.Trim() : DefaultApiUrl;

        var handler = new HttpClientHandler();
        if (config.TushareBypassSsl)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };

        // Without the proxy no Host header is set; with it, the header is the host part of
        // DefaultApiUrl.
        var hostHeader = useProxy && config.TushareUseHostHeader ? new Uri(DefaultApiUrl).Host : null;
        // A missing token is sent as an empty string.
        return new Settings(http, url, config.TushareToken ?? "", hostHeader);
    }

    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetDecimal(out var d) ? d : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => value.ToString(),
    };
}

// Stand-in for the Tushare Pro HTTP API (not the real service): answers its POST
// {api_name, token, params, fields} from local data files, one per api_name, in the API's
// {code, msg, data:{fields, items}} shape. A request whose token differs from the stand-in's own is
// refused with a non-zero code.
//
// Data files, in the folder it is given, reread on every request:
//   <api_name>.json  an array of row objects, or {"fields":[...],"items":[[...],...]}
//                    (optionally wrapped in "data", as the API returns it); values keep their types.
//   <api_name>.csv   a header line then rows; a quoted cell is text, an unquoted number is a number,
//                    an empty unquoted cell is null.
// Params: start_date / end_date bound the api's date column (trade_date; ann_date for
// fina_indicator), limit / offset page the result, and every other param that names a column keeps
// the rows whose value equals it (a comma-separated value matches any of its parts). Rows come
// newest first by the api's date column (end_date for fina_indicator), as the API returns them.
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Futures.Stubs.Tushare;

public sealed class TushareStubServer : IDisposable
{
    private static readonly Dictionary<string, (string Range, string Sort)> DateColumns = new()
    {
        ["daily"] = ("trade_date", "trade_date"),
        ["index_daily"] = ("trade_date", "trade_date"),
        ["suspend_d"] = ("trade_date", "trade_date"),
        ["fina_indicator"] = ("ann_date", "end_date"),
    };

    private static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly HashSet<string> PagingParams = ["start_date", "end_date", "limit", "offset"];

    private readonly string _dataDir;
    private readonly string _token;
    private readonly MiniHttpServer _http;

    public TushareStubServer(string dataDir, string token, IPAddress address, int port)
    {
        _dataDir = dataDir;
        _token = token;
        _http = new MiniHttpServer(address, port, HandleAsync);
    }

    public int Port => _http.Port;

    public void Dispose() => _http.Dispose();

    private Task<(int, string)> HandleAsync(HttpRequestData request)
    {
        if (request.Method != "POST")
            return Task.FromResult((405, Error(40000, "POST the request as JSON")));

        JsonObject body;
        try { body = JsonNode.Parse(request.Body)?.AsObject() ?? throw new JsonException("empty body"); }
        catch (Exception ex) { return Task.FromResult((200, Error(40000, "bad request: " + ex.Message))); }

        // The token is the only check; the real Tushare Pro also limits each interface by account
        // points and call rates, while here any api_name that has a data file answers.
        if (Text(body["token"]) != _token)
            return Task.FromResult((200, Error(40101, "token invalid")));

        var apiName = Text(body["api_name"]) ?? "";
        var table = LoadTable(apiName);
        if (table == null)
            return Task.FromResult((200, Error(40102, $"no data for api_name '{apiName}'")));

        var result = Query(apiName, table.Value.Columns, table.Value.Rows, body["params"] as JsonObject ?? new JsonObject(), RequestedFields(body["fields"]));
        Console.WriteLine($"{apiName} {body["params"]?.ToJsonString(Output)} -> {result.Rows.Count} rows");
        var items = new JsonArray(result.Rows.Select(r => (JsonNode)new JsonArray(r.Select(v => v?.DeepClone()).ToArray())).ToArray());
        var response = new JsonObject
        {
            ["code"] = 0,
            ["msg"] = "",
            ["data"] = new JsonObject
            {
                ["fields"] = new JsonArray(result.Fields.Select(f => (JsonNode)f).ToArray()),
                ["items"] = items,
                ["has_more"] = result.HasMore,
            },
        };
        return Task.FromResult((200, response.ToJsonString(Output)));
    }

    private static (List<string> Fields, List<JsonNode?[]> Rows, bool HasMore) Query(
        string apiName, List<string> columns, List<JsonNode?[]> rows, JsonObject parameters, List<string> fields)
    {
        var (rangeColumn, sortColumn) = DateColumns.GetValueOrDefault(apiName, ("trade_date", "trade_date"));
        IEnumerable<JsonNode?[]> selected = rows;

        // The real API takes a fixed set of params per interface, but here any param that names a
        // column filters the rows: a row stays when its cell's text equals one comma-separated
        // part, so ts_code "A,B" keeps the rows of A and of B; params naming no column are
        // ignored.
        foreach (var (name, value) in parameters)
        {
            var wanted = Text(value);
            var index = columns.IndexOf(name);
            if (string.IsNullOrEmpty(wanted) || index < 0 || PagingParams.Contains(name)) continue;
            var parts = wanted.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            selected = selected.Where(r => parts.Contains(Text(r[index])));
        }

        var rangeIndex = columns.IndexOf(rangeColumn);
        var start = Text(parameters["start_date"]);
        var end = Text(parameters["end_date"]);
        if (rangeIndex >= 0 && !string.IsNullOrEmpty(start))
            selected = selected.Where(r => string.CompareOrdinal(Text(r[rangeIndex]) ?? "", start) >= 0);
        if (rangeIndex >= 0 && !string.IsNullOrEmpty(end))
            selected = selected.Where(r => Text(r[rangeIndex]) is { } d && string.CompareOrdinal(d, end) <= 0);

        var sortIndex = columns.IndexOf(sortColumn);
        if (sortIndex >= 0)
            selected = selected.OrderByDescending(r => Text(r[sortIndex]) ?? "", StringComparer.Ordinal);

        var list = selected.ToList();
        var offset = int.TryParse(Text(parameters["offset"]), out var o) ? o : 0;
        var limit = int.TryParse(Text(parameters["limit"]), out var l) && l > 0 ? l : int.MaxValue;
        var page = list.Skip(offset).Take(limit).ToList();

        var outFields = fields.Count > 0 ? fields : columns;
        var indexes = outFields.Select(f => columns.IndexOf(f)).ToArray();
        var outRows = page.Select(r => indexes.Select(i => i >= 0 ? r[i] : null).ToArray()).ToList();
        return (outFields, outRows, offset + page.Count < list.Count);
    }

    private (List<string> Columns, List<JsonNode?[]> Rows)? LoadTable(string apiName)
    {
        if (apiName.Length == 0 || apiName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || apiName.Contains(".."))
            return null;
        var jsonPath = Path.Combine(_dataDir, apiName + ".json");
        var csvPath = Path.Combine(_dataDir, apiName + ".csv");
        if (File.Exists(jsonPath)) return LoadJson(JsonNode.Parse(File.ReadAllText(jsonPath)));
        if (File.Exists(csvPath)) return LoadCsv(File.ReadAllLines(csvPath));
        return null;
    }

    private static (List<string>, List<JsonNode?[]>) LoadJson(JsonNode? root)
    {
        if (root is JsonObject obj && obj["data"] is JsonObject data) root = data;
        if (root is JsonObject shaped)
        {
            var fields = shaped["fields"]!.AsArray().Select(f => Text(f)!).ToList();
            var items = shaped["items"]!.AsArray().Select(i => i!.AsArray().Select(v => v?.DeepClone()).ToArray()).ToList();
            return (fields, items);
        }

        var objects = root!.AsArray().Select(r => r!.AsObject()).ToList();
        var columns = objects.SelectMany(r => r.Select(p => p.Key)).Distinct().ToList();
        var rows = objects.Select(r => columns.Select(c => r[c]?.DeepClone()).ToArray()).ToList();
        return (columns, rows);
    }

    private static (List<string>, List<JsonNode?[]>) LoadCsv(string[] lines)
    {
        var nonEmpty = lines.Where(l => l.Trim().Length > 0).ToList();
        if (nonEmpty.Count == 0) return (new List<string>(), new List<JsonNode?[]>());
        var columns = SplitCsv(nonEmpty[0]).Select(c => c.Text).ToList();
        var rows = nonEmpty.Skip(1).Select(line =>
        {
            var cells = SplitCsv(line);
            return columns.Select((_, i) =>
            {
                if (i >= cells.Count) return null;
                var (text, quoted) = cells[i];
                if (quoted) return (JsonNode?)JsonValue.Create(text);
                if (text.Length == 0) return null;
                return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? JsonValue.Create(number)
                    : JsonValue.Create(text);
            }).ToArray();
        }).ToList();
        return (columns, rows);
    }

    private static List<(string Text, bool Quoted)> SplitCsv(string line)
    {
        var cells = new List<(string, bool)>();
        var i = 0;
        while (true)
        {
            var quoted = i < line.Length && line[i] == '"';
            var cell = new System.Text.StringBuilder();
            if (quoted)
            {
                for (i++; i < line.Length; i++)
                {
                    if (line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (line[i] == '"') { i++; break; }
                    else cell.Append(line[i]);
                }
            }
            for (; i < line.Length && line[i] != ','; i++) cell.Append(line[i]);
            cells.Add((quoted ? cell.ToString() : cell.ToString().Trim(), quoted));
            if (i >= line.Length) return cells;
            i++;
        }
    }

    private static List<string> RequestedFields(JsonNode? fields) => fields switch
    {
        JsonArray array => array.Select(f => Text(f) ?? "").Where(f => f.Length > 0).ToList(),
        _ => (Text(fields) ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
    };

    private static string? Text(JsonNode? node) => node switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when v.GetValueKind() == JsonValueKind.Null => null,
        _ => node.ToJsonString(),
    };

    private static string Error(int code, string message) =>
        new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = null }.ToJsonString(Output);
}

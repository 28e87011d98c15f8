// Stand-in for the data server that DataSyncService exports to (not the real cloud service). It keeps
// one table of JSON rows per name, in memory and, when given a folder, in <folder>/<table>.json
// (reloaded at start). Every request must carry the API key in the X-Api-Key header.
//   POST {base}/api/upsert/{table}  body {"key":["col",...],"rows":[{...},...]}
//        a row whose key columns equal a kept row's is merged into it (its columns overwrite),
//        others are added; answered {"upserted":n}
//   GET  {base}/api/table/{table}   answered {"rows":[...]}
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Futures.Stubs.Tushare;

namespace Futures.Stubs.DataServer;

public sealed class DataStubServer : IDisposable
{
    private static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    private readonly string _apiKey;
    private readonly string? _storeDir;
    private readonly Dictionary<string, List<JsonObject>> _tables = new();
    private readonly MiniHttpServer _http;

    public DataStubServer(string apiKey, string? storeDir, IPAddress address, int port)
    {
        _apiKey = apiKey;
        _storeDir = storeDir;
        if (storeDir != null)
        {
            Directory.CreateDirectory(storeDir);
            foreach (var file in Directory.GetFiles(storeDir, "*.json"))
                _tables[Path.GetFileNameWithoutExtension(file)] =
                    JsonNode.Parse(File.ReadAllText(file))!.AsArray().Select(r => r!.AsObject()).ToList();
        }
        _http = new MiniHttpServer(address, port, HandleAsync);
    }

    public int Port => _http.Port;

    public void Dispose() => _http.Dispose();

    private Task<(int, string)> HandleAsync(HttpRequestData request)
    {
        if (!request.Headers.TryGetValue("X-Api-Key", out var key) || key != _apiKey)
            return Task.FromResult((401, Error("invalid API key")));

        var path = Uri.UnescapeDataString(request.Path.Split('?')[0]).TrimEnd('/');
        var table = path[(path.LastIndexOf('/') + 1)..];
        if (table.Length == 0 || table.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Task.FromResult((404, Error("no table in path")));

        if (request.Method == "POST" && path.EndsWith("/api/upsert/" + table))
        {
            JsonObject body;
            try { body = JsonNode.Parse(request.Body)!.AsObject(); }
            catch (Exception ex) { return Task.FromResult((400, Error("bad body: " + ex.Message))); }
            var keyColumns = body["key"]?.AsArray().Select(k => k!.GetValue<string>()).ToList() ?? new List<string>();
            var rows = body["rows"]?.AsArray().Select(r => r!.AsObject()).ToList() ?? new List<JsonObject>();
            var count = Upsert(table, keyColumns, rows);
            Console.WriteLine($"upsert {table}: {count} rows");
            return Task.FromResult((200, new JsonObject { ["upserted"] = count }.ToJsonString()));
        }

        if (request.Method == "GET" && path.EndsWith("/api/table/" + table))
        {
            lock (_tables)
            {
                var rows = _tables.GetValueOrDefault(table) ?? new List<JsonObject>();
                return Task.FromResult((200, new JsonObject { ["rows"] = new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()) }.ToJsonString(Output)));
            }
        }

        return Task.FromResult((404, Error($"no route for {request.Method} {path}")));
    }

    private int Upsert(string table, List<string> keyColumns, List<JsonObject> rows)
    {
        string KeyOf(JsonObject row) => string.Join("\u001f", keyColumns.Select(c => row[c]?.ToJsonString() ?? "null"));

        lock (_tables)
        {
            if (!_tables.TryGetValue(table, out var kept)) _tables[table] = kept = new List<JsonObject>();
            Dictionary<string, int>? index = keyColumns.Count == 0 ? null : new();
            for (var i = 0; index != null && i < kept.Count; i++) index[KeyOf(kept[i])] = i;
            foreach (var row in rows)
            {
                if (index != null && index.TryGetValue(KeyOf(row), out var at))
                {
                    foreach (var (column, value) in row) kept[at][column] = value?.DeepClone();
                }
                else
                {
                    kept.Add((JsonObject)row.DeepClone());
                    if (index != null) index[KeyOf(row)] = kept.Count - 1;
                }
            }
            if (_storeDir != null)
                File.WriteAllText(Path.Combine(_storeDir, table + ".json"),
                    new JsonArray(kept.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(Output));
            return rows.Count;
        }
    }

    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString(Output);
}

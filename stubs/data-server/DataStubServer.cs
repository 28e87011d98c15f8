// Stand-in for the data server that DataSyncService exports to (a Supabase project, reached through
// its REST interface; not the real cloud service). It keeps one table of JSON rows per name, in
// memory and, when given a folder, in <folder>/<table>.json (reloaded at start). Every request must
// carry the API key in the apikey header.
//   POST {base}/rest/v1/{table}?on_conflict=col,...  body [{...},...]
//        with "Prefer: resolution=merge-duplicates", a row whose on_conflict columns equal a kept
//        row's is merged into it (its columns overwrite); without it such a row is refused (409);
//        other rows are added; answered 201 with no body
//   GET  {base}/rest/v1/{table}                       answered with the rows, a JSON array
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
        if (!request.Headers.TryGetValue("apikey", out var key) || key != _apiKey)
            return Task.FromResult((401, Error("invalid API key")));

        var parts = request.Path.Split('?', 2);
        var path = Uri.UnescapeDataString(parts[0]).TrimEnd('/');
        var query = System.Web.HttpUtility.ParseQueryString(parts.Length > 1 ? parts[1] : "");
        const string prefix = "/rest/v1/";
        var table = path.StartsWith(prefix) ? path[prefix.Length..] : "";
        if (table.Length == 0 || table.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Task.FromResult((404, Error($"no table in path {path}")));

        if (request.Method == "POST")
        {
            List<JsonObject> rows;
            try { rows = JsonNode.Parse(request.Body)!.AsArray().Select(r => r!.AsObject()).ToList(); }
            catch (Exception ex) { return Task.FromResult((400, Error("bad body: " + ex.Message))); }
            var keyColumns = (query["on_conflict"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var merge = request.Headers.TryGetValue("Prefer", out var prefer) && prefer.Contains("resolution=merge-duplicates");
            var count = Upsert(table, keyColumns, rows, merge);
            if (count < 0) return Task.FromResult((409, Error("duplicate key value and no merge-duplicates resolution")));
            Console.WriteLine($"upsert {table}: {count} rows");
            return Task.FromResult((201, ""));
        }

        if (request.Method == "GET")
        {
            lock (_tables)
            {
                var rows = _tables.GetValueOrDefault(table) ?? new List<JsonObject>();
                return Task.FromResult((200, new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString(Output)));
            }
        }

        return Task.FromResult((405, Error($"no route for {request.Method} {path}")));
    }

    /// <summary>Adds or merges the rows; -1 (and nothing kept) when a row clashes with a kept one and merge is off.</summary>
    private int Upsert(string table, List<string> keyColumns, List<JsonObject> rows, bool merge)
    {
        string KeyOf(JsonObject row) => string.Join("\u001f", keyColumns.Select(c => row[c]?.ToJsonString() ?? "null"));

        lock (_tables)
        {
            if (!_tables.TryGetValue(table, out var kept)) _tables[table] = kept = new List<JsonObject>();
            Dictionary<string, int>? index = keyColumns.Count == 0 ? null : new();
            for (var i = 0; index != null && i < kept.Count; i++) index[KeyOf(kept[i])] = i;
            if (!merge && index != null && rows.Any(r => index.ContainsKey(KeyOf(r)))) return -1;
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

/*
 * Keeps spread pairs, each linking a product to a paired product with two codes and display
 * labels, in a JSON file under the application's config folder, with twelve built-in pairs as a
 * fallback. Every public method reads the whole file afresh through LoadStore, and the mutating
 * ones change that in-memory list and write it back whole through SaveStore; nothing is cached
 * between calls. GetAllAsync, GetSupportedProductIds, GetActivePairMapAsync and
 * InitializeDefaultsAsync add the built-in pairs when the stored list is empty, and save them
 * unless the read threw. Read and write failures are logged, not thrown.
 */
using System.Text.Json;
using Futures.Core.Logging;
using Futures.Core.Models;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 价差对配置服务实现
///
/// 存储方案：
/// - 内置 12 对套利组合作为默认值（DefaultPairs）
/// - 通过 JSON 文件持久化用户自定义配置（config/spread_pairs.json）
/// - 根据 productId 查找对腿映射，供解析器和组装器使用
///
/// 存储结构：
/// {
///   "lastUpdated": "2026-05-26T10:00:00",
///   "pairs": [
///     { "id": "default_rb_hc", "productId": "rb", "pairProductId": "hc",
///       "tsCodeA": "SHFE.rb", "tsCodeB": "SHFE.hc",
///       "displayA": "RB", "displayB": "HC", "remark": "螺纹钢-热卷套利",
///       "isActive": true, "createdAt": "...", "updatedAt": "..." }
///   ]
/// }
/// </summary>
public class SpreadPairConfigService : ISpreadPairConfigService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("SpreadPairConfig");

    /// <summary>配置文件存储目录</summary>
    private static readonly string StoreDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

    /// <summary>配置文件路径</summary>
    private static readonly string StoreFile = Path.Combine(StoreDir, "spread_pairs.json");

    /// <summary>JSON 序列化选项</summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
    };

    /// <summary>内置默认 12 对套利组合（始终可用，可被配置文件覆盖）</summary>
    private static readonly List<SpreadPairConfig> DefaultPairs = new()
    {
        NewDefault("rb", "hc", "SHFE.rb", "SHFE.hc", "RB", "HC", "螺纹钢-热卷套利"),
        NewDefault("m", "y", "DCE.m", "DCE.y", "M", "Y", "豆粕-豆油价差"),
        NewDefault("a", "m", "DCE.a", "DCE.m", "A", "M", "豆一-豆粕价差"),
        NewDefault("ta", "eg", "CZCE.TA", "DCE.eg", "TA", "EG", "PTA-乙二醇套利"),
        NewDefault("j", "jm", "DCE.j", "DCE.jm", "J", "JM", "焦炭-焦煤价差"),
        NewDefault("i", "rb", "DCE.i", "SHFE.rb", "I", "RB", "铁矿石-螺纹钢套利"),
        NewDefault("cf", "cy", "CZCE.CF", "CZCE.CY", "CF", "CY", "棉花-棉纱套利"),
        NewDefault("oi", "rm", "CZCE.OI", "CZCE.RM", "OI", "RM", "菜油-菜粕压榨"),
        NewDefault("au", "ag", "SHFE.au", "SHFE.ag", "AU", "AG", "黄金-白银比价"),
        NewDefault("fg", "sa", "CZCE.FG", "CZCE.SA", "FG", "SA", "玻璃-纯碱套利"),
        NewDefault("sr", "ma", "CZCE.SR", "CZCE.MA", "SR", "MA", "白糖-甲醇价差"),
        NewDefault("cu", "al", "SHFE.cu", "SHFE.al", "CU", "AL", "铜铝有色套利"),
    };

    /// <summary>
    /// Builds a built-in entry whose Id comes from the two product ids, so rb and hc give
    /// default_rb_hc; both timestamps are DateTime.MinValue rather than the current time.
    /// </summary>
    private static SpreadPairConfig NewDefault(string prodId, string pairId,
        string tsCodeA, string tsCodeB, string displayA, string displayB, string remark)
    {
        return new SpreadPairConfig
        {
            Id = $"default_{prodId}_{pairId}",
            ProductId = prodId,
            PairProductId = pairId,
            TsCodeA = tsCodeA,
            TsCodeB = tsCodeB,
            DisplayA = displayA,
            DisplayB = displayB,
            Remark = remark,
            IsActive = true,
            CreatedAt = DateTime.MinValue,
            UpdatedAt = DateTime.MinValue,
        };
    }

    /// <summary>
    /// Static, so all instances in the process share it; it guards each single read or write, not a
    /// whole load-modify-save sequence.
    /// </summary>
    private static readonly object FileLock = new object();

    // ==================== 文件读写 ====================

    private SpreadPairConfigStore LoadStore() => LoadStore(out _);

    /// <summary>loadFailed 表示读取失败（失败时调用方不写回默认值）</summary>
    private SpreadPairConfigStore LoadStore(out bool loadFailed)
    {
        loadFailed = false;
        try
        {
            lock (FileLock)
            {
                // A missing file is not a failure: an empty store comes back with loadFailed still
                // false, so seeding callers may save defaults.
                if (File.Exists(StoreFile))
                {
                    var json = File.ReadAllText(StoreFile);
                    // A JSON literal null deserializes to null, which is replaced by an empty
                    // store.
                    return JsonSerializer.Deserialize<SpreadPairConfigStore>(json) ?? new SpreadPairConfigStore();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"加载失败: {ex.Message}");
            // Any exception, such as malformed JSON, sets loadFailed so seeding callers do not
            // overwrite the existing file with defaults.
            loadFailed = true;
        }
        return new SpreadPairConfigStore();
    }

    private void SaveStore(SpreadPairConfigStore store)
    {
        try
        {
            lock (FileLock)
            {
                // Creates the config folder on first save and does nothing if it already exists.
                Directory.CreateDirectory(StoreDir);
                // LastUpdated is stamped in local time on the store object passed in.
                store.LastUpdated = DateTime.Now;
                var json = JsonSerializer.Serialize(store, JsonOptions);
                File.WriteAllText(StoreFile, json);
            }
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the caller still completes normally and its change
            // does not reach disk.
            _logger.LogWarning(ex, $"保存失败: {ex.Message}");
        }
    }

    // ==================== ISpreadPairConfigService 实现 ====================

    public Task<List<SpreadPairConfig>> GetAllAsync()
    {
        var store = LoadStore(out var loadFailed);
        // An empty list is treated as "never configured", so the defaults are written back. This
        // also happens after every pair has been deleted; when the file fails to load the defaults
        // are returned but not saved.
        if (store.Pairs.Count == 0)
        {
            store.Pairs.AddRange(DefaultPairs);
            if (!loadFailed) SaveStore(store);
        }
        // Sorted by Remark, then ProductId, so the result does not follow file order.
        return Task.FromResult(store.Pairs.OrderBy(p => p.Remark).ThenBy(p => p.ProductId).ToList());
    }

    /// <summary>
    /// Unlike GetAllAsync, this does not seed defaults, so it returns an empty list while the file
    /// is missing or empty.
    /// </summary>
    public Task<List<SpreadPairConfig>> GetActiveAsync()
    {
        var store = LoadStore();
        return Task.FromResult(store.Pairs
            .Where(p => p.IsActive)
            .OrderBy(p => p.Remark)
            .ThenBy(p => p.ProductId)
            .ToList());
    }

    public Task<List<SpreadPairConfig>> GetByProductAsync(string productId)
    {
        var store = LoadStore();
        // productId must not be null; the match below ignores case, so "RB" finds pairs stored as
        // "rb".
        var pid = productId.ToLowerInvariant();
        return Task.FromResult(store.Pairs
            .Where(p => p.IsActive && p.ProductId.Equals(pid, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    public Task<SpreadPairConfig?> GetByIdAsync(string id)
    {
        var store = LoadStore();
        // Exact, case-sensitive Id match; returns null when nothing matches.
        return Task.FromResult(store.Pairs.FirstOrDefault(p => p.Id == id));
    }

    public Task AddAsync(SpreadPairConfig config)
    {
        var store = LoadStore();
        // Any Id the caller set is replaced by a new GUID, and the caller's own object is modified
        // and stored. If the file did not exist, the saved list holds only this pair, so later
        // reads no longer seed the built-in defaults.
        config.Id = Guid.NewGuid().ToString();
        config.CreatedAt = DateTime.Now;
        config.UpdatedAt = DateTime.Now;
        store.Pairs.Add(config);
        SaveStore(store);
        return Task.CompletedTask;
    }

    public Task UpdateAsync(SpreadPairConfig config)
    {
        var store = LoadStore();
        // The incoming object replaces the stored one whole, so its CreatedAt and other fields are
        // kept as given; an unknown Id leaves the file untouched.
        var index = store.Pairs.FindIndex(p => p.Id == config.Id);
        if (index >= 0)
        {
            config.UpdatedAt = DateTime.Now;
            store.Pairs[index] = config;
            SaveStore(store);
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string id)
    {
        var store = LoadStore();
        // The file is rewritten even when no Id matched. Deleting the last pair leaves an empty
        // list, which the seeding readers refill with defaults.
        store.Pairs.RemoveAll(p => p.Id == id);
        SaveStore(store);
        return Task.CompletedTask;
    }

    public Task SetActiveAsync(string id, bool isActive)
    {
        var store = LoadStore();
        // For an unknown Id nothing changes and nothing is saved.
        var pair = store.Pairs.FirstOrDefault(p => p.Id == id);
        if (pair != null)
        {
            pair.IsActive = isActive;
            pair.UpdatedAt = DateTime.Now;
            SaveStore(store);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists only the ProductId of active pairs, never PairProductId, lower-cased, de-duplicated
    /// and sorted; for active pairs rb-hc and i-rb the result is i, rb.
    /// </summary>
    public List<string> GetSupportedProductIds()
    {
        var store = LoadStore(out var loadFailed);
        if (store.Pairs.Count == 0)
        {
            store.Pairs.AddRange(DefaultPairs);
            if (!loadFailed) SaveStore(store);
        }
        return store.Pairs
            .Where(p => p.IsActive)
            .Select(p => p.ProductId.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    public Task<Dictionary<string, SpreadPairConfig>> GetActivePairMapAsync()
    {
        var store = LoadStore(out var loadFailed);
        if (store.Pairs.Count == 0)
        {
            store.Pairs.AddRange(DefaultPairs);
            if (!loadFailed) SaveStore(store);
        }
        var map = new Dictionary<string, SpreadPairConfig>(StringComparer.OrdinalIgnoreCase);
        // The first active pair for each ProductId in file order wins, compared ignoring case; if
        // another active rb pair follows the built-in rb-hc, the map still returns rb-hc.
        foreach (var pair in store.Pairs.Where(p => p.IsActive))
        {
            if (!map.ContainsKey(pair.ProductId))
            {
                map[pair.ProductId] = pair;
            }
        }
        return Task.FromResult(map);
    }

    public Task InitializeDefaultsAsync()
    {
        var store = LoadStore(out var loadFailed);
        // Seeds only when the stored list is empty; an existing list, even one whose pairs are all
        // inactive, is left alone.
        if (store.Pairs.Count == 0)
        {
            store.Pairs.AddRange(DefaultPairs);
            if (!loadFailed) SaveStore(store);
        }
        return Task.CompletedTask;
    }
}

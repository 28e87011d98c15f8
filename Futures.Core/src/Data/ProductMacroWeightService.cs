/*
 * Keeps per-product macro-event weights in one indented JSON file under the application's config
 * folder. Every query reads and parses the whole file, and every change rewrites it. Each public
 * method loads the store and filters or edits its Weights list. Write methods then call SaveStore,
 * which stamps LastUpdated, writes the file and marks the instance initialized. Queries return
 * only active entries, and deleting only clears IsActive. InitializeDefaultsAsync seeds a default
 * table only when the file has no entries. All methods run synchronously and return
 * already-completed tasks.
 */
using System.Text.Json;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 产品宏观事件权重管理服务
/// 存储文件: {程序运行目录}/config/macro_weights.json
/// </summary>
public class ProductMacroWeightService : IProductMacroWeightService
{
    private static readonly ILogger _logger = LogManager.CreateLogger("ProductMacroWeight");
    private static readonly string StoreDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
    private static readonly string StoreFile = Path.Combine(StoreDir, "macro_weights.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Static, so every instance shares it. It guards each single file read or write, not a whole
    /// load-edit-save sequence.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>
    /// Per instance and starts false even when the file already exists. It becomes true only after
    /// a successful save, or when InitializeDefaultsAsync finds stored entries.
    /// </summary>
    private bool _isInitialized = false;

    /// <summary>
    /// 是否已完成默认初始化（启动时检查）
    /// </summary>
    public bool IsInitialized => _isInitialized;

    // ========== 内部 ==========

    private ProductMacroWeightStore LoadStore()
    {
        // Any read or parse failure is logged and rethrown, so a corrupt file is never taken
        // for an empty store.
        try
        {
            lock (FileLock)
            {
                // A missing file is not an error: control falls through to the empty store
                // returned after the try block.
                if (File.Exists(StoreFile))
                {
                    var json = File.ReadAllText(StoreFile);
                    // A JSON literal null deserializes to null, which falls back to an empty store.
                    return JsonSerializer.Deserialize<ProductMacroWeightStore>(json) ?? new ProductMacroWeightStore();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "加载失败: {Error}", ex.Message);
            throw;
        }
        return new ProductMacroWeightStore();
    }

    private void SaveStore(ProductMacroWeightStore store)
    {
        try
        {
            lock (FileLock)
            {
                // Creates the config folder on the first save and does nothing if it already
                // exists.
                Directory.CreateDirectory(StoreDir);
                // Stamped in local time inside the lock and before serialization, so the written
                // file carries the save time.
                store.LastUpdated = DateTime.Now;
                var json = JsonSerializer.Serialize(store, JsonOptions);
                File.WriteAllText(StoreFile, json);
            }
            // Set only after the write succeeds. A failed write rethrows and leaves the flag
            // unchanged.
            _isInitialized = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "保存失败: {Error}", ex.Message);
            throw;
        }
    }

    // ========== IProductMacroWeightService 实现 ==========

    public Task<List<ProductMacroWeight>> GetAllAsync()
    {
        return Task.FromResult(LoadStore().Weights.Where(w => w.IsActive).ToList());
    }

    public Task<List<ProductMacroWeight>> GetByProductAsync(string productId)
    {
        // The match is case-insensitive, so "RB" and "rb" find the same entries. Global entries
        // stored under "*" are returned only when "*" itself is passed.
        var pid = productId.ToLowerInvariant();
        return Task.FromResult(
            LoadStore().Weights.Where(w => w.IsActive &&
                w.ProductId.Equals(pid, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public Task<List<ProductMacroWeight>> GetByEventAsync(string eventTitle)
    {
        return Task.FromResult(
            LoadStore().Weights.Where(w => w.IsActive &&
                w.EventTitle.Equals(eventTitle, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    /// <summary>
    /// Returns the first active match or null. For "au" and the FOMC title it returns the
    /// au-specific row (weight 1.0), not the global "*" row.
    /// </summary>
    public Task<ProductMacroWeight?> GetWeightAsync(string productId, string eventTitle)
    {
        var pid = productId.ToLowerInvariant();
        return Task.FromResult(
            LoadStore().Weights.FirstOrDefault(w => w.IsActive &&
                w.ProductId.Equals(pid, StringComparison.OrdinalIgnoreCase) &&
                w.EventTitle.Equals(eventTitle, StringComparison.OrdinalIgnoreCase)));
    }

    public Task SaveAsync(ProductMacroWeight weight)
    {
        var store = LoadStore();
        // Matches on Id only. A match is replaced in place, keeping its list position and taking
        // the incoming IsActive, so a soft-deleted row can be revived. Otherwise the weight is
        // appended.
        var existing = store.Weights.FindIndex(w => w.Id == weight.Id);
        if (existing >= 0)
            store.Weights[existing] = weight;
        else
            store.Weights.Add(weight);
        SaveStore(store);
        return Task.CompletedTask;
    }

    /// <summary>
    /// One load and one save for the whole batch. If two incoming weights share an Id, the later
    /// one wins, because each lookup sees the earlier additions.
    /// </summary>
    public Task SaveBatchAsync(IEnumerable<ProductMacroWeight> weights)
    {
        var store = LoadStore();
        foreach (var weight in weights)
        {
            var existing = store.Weights.FindIndex(w => w.Id == weight.Id);
            if (existing >= 0)
                store.Weights[existing] = weight;
            else
                store.Weights.Add(weight);
        }
        SaveStore(store);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Soft delete: the row stays in the file with IsActive false. An unknown id changes nothing
    /// and triggers no write.
    /// </summary>
    public Task DeleteAsync(string id)
    {
        var store = LoadStore();
        var existing = store.Weights.FirstOrDefault(w => w.Id == id);
        if (existing != null)
        {
            existing.IsActive = false;
            SaveStore(store);
        }
        return Task.CompletedTask;
    }

    public Task InitializeDefaultsAsync()
    {
        var store = LoadStore();
        // Any stored entry, even an inactive one, counts as existing data, so defaults never
        // overwrite a user's table.
        if (store.Weights.Count > 0)
        {
            _isInitialized = true;
            return Task.CompletedTask; // 已有数据，不覆盖
        }

        // 初始化默认数据
        var defaults = new List<ProductMacroWeight>();

        // Global rows use product "*" and are scaled down. For example, FOMC with 0.8 is stored as
        // 0.8 × 0.4 ≈ 0.32.
        void AddGlobal(string title, int direction, double weight, string note)
        {
            defaults.Add(new ProductMacroWeight
            {
                EventTitle = title,
                ProductId = "*",
                Direction = direction,
                Weight = weight * 0.4,  // 全局事件×0.4
                Note = note
            });
        }

        // Product ids are lowercased here, so stored ids stay lower case for the case-insensitive
        // lookups.
        void AddSpecific(string title, string productId, int direction, double weight, string note)
        {
            defaults.Add(new ProductMacroWeight
            {
                EventTitle = title,
                ProductId = productId.ToLowerInvariant(),
                Direction = direction,
                Weight = weight,
                Note = note
            });
        }

        // ─── 全局事件 ───
        AddGlobal("美联储利率决议 (FOMC)",  -1, 0.8, "加息/偏鹰→利空商品；降息/偏鸽→利多（尤其贵金属/有色）");
        AddGlobal("中国 PMI (制造业)",      1, 0.6, "PMI>50→利多黑色系/有色/能化");
        AddGlobal("中国 CPI",              1, 0.5, "CPI回升→利多商品整体");
        AddGlobal("中国 PPI",              1, 0.5, "PPI回升→利多工业品");
        AddGlobal("中国 GDP",              1, 0.7, "GDP超预期→全面利多");
        AddGlobal("美国 PCE (个人消费支出)", -1, 0.5, "PCE超预期→加息预期升温，利空");
        AddGlobal("美国 CPI",              -1, 0.6, "CPI超预期→利空黄金/铜");
        AddGlobal("美国 非农就业",          -1, 0.5, "非农超预期→利空贵金属");

        // ─── 大豆产业链 ───
        AddSpecific("USDA 月度供需报告 (WASDE)", "m",  -1, 1.0, "美豆单产/库存上调→利空豆粕");
        AddSpecific("USDA 月度供需报告 (WASDE)", "y",  -1, 1.0, "美豆单产/库存上调→利空豆油");
        AddSpecific("USDA 月度供需报告 (WASDE)", "a",  -1, 0.8, "影响大豆");
        AddSpecific("USDA 月度供需报告 (WASDE)", "c",   -1, 1.0, "影响玉米");
        AddSpecific("USDA 月度供需报告 (WASDE)", "cf", -1, 1.0, "影响棉花");
        AddSpecific("NOPA 月度压榨报告",         "m",   1, 0.7, "压榨量高于预期→利多豆粕（需求旺盛）");
        AddSpecific("NOPA 月度压榨报告",         "y",  -1, 0.7, "压榨量高于预期→利空豆油（供应增加）");
        AddSpecific("MPOB 月度供需报告",          "p",  -1, 1.0, "库存/产量上升→利空棕榈油");

        // ─── 糖类 ───
        AddSpecific("巴西 Unica 双周报", "sr", -1, 0.8, "糖产量超预期→利空白糖");

        // ─── 油品 ───
        AddSpecific("OPEC+ 月度会议", "sc",  1, 1.0, "减产→利多原油");
        AddSpecific("OPEC+ 月度会议", "lu",   1, 0.8, "减产→利多燃油");
        AddSpecific("OPEC+ 月度会议", "fu",   1, 0.8, "减产→利多燃油");
        AddSpecific("EIA 原油库存周报", "sc", -1, 0.9, "库存超预期上升→利空原油");

        // ─── 黑色系 ───
        AddSpecific("中国粗钢产量数据",       "rb", -1, 0.8, "产量下降→利多螺纹");
        AddSpecific("中国粗钢产量数据",       "hc", -1, 0.8, "产量下降→利多热卷");
        AddSpecific("中国粗钢产量数据",       "i",  1, 0.6, "产量下降→利空铁矿（需求减少）");
        AddSpecific("中国房地产开发数据",     "rb", 1, 0.9, "新开工好转→利多螺纹");
        AddSpecific("中国房地产开发数据",     "hc", 1, 0.8, "新开工好转→利多热卷");
        AddSpecific("中国房地产开发数据",     "fg", 1, 0.8, "新开工好转→利多玻璃");
        AddSpecific("Mysteel 钢材周度数据",   "rb", -1, 0.8, "去库+表需回升→利多螺纹");
        AddSpecific("Mysteel 钢材周度数据",   "hc", -1, 0.8, "去库+表需回升→利多热卷");

        // ─── 有色金属 ───
        AddSpecific("LME 有色金属库存周报",    "cu", -1, 0.8, "库存下降→利多铜");
        AddSpecific("LME 有色金属库存周报",    "al", -1, 0.8, "库存下降→利多铝");
        AddSpecific("LME 有色金属库存周报",    "zn", -1, 0.8, "库存下降→利多锌");
        // The FOMC event also has a global row. Both rows are stored, and a product lookup for
        // "au" returns only this one.
        AddSpecific("美联储利率决议 (FOMC)",   "au", -1, 1.0, "加息→利空黄金；降息→利多");
        AddSpecific("美联储利率决议 (FOMC)",   "ag", -1, 1.0, "加息→利空白银；降息→利多");
        AddSpecific("美国 CPI",                "au", -1, 0.9, "CPI超预期→利空黄金");
        AddSpecific("美国 CPI",                "ag", -1, 0.8, "CPI超预期→利空白银");
        AddSpecific("美国 非农就业",           "au", -1, 0.7, "非农超预期→利空黄金");
        AddSpecific("COMEX 黄金持仓报告 (COT)","au", 1, 0.5, "投机净多增加→看多");
        AddSpecific("COMEX 白银持仓报告 (COT)","ag", 1, 0.5, "投机净多增加→看多");

        // ─── 农产品 ───
        AddSpecific("中国生猪存栏",           "lh", -1, 1.0, "存栏下降→利多生猪");
        AddSpecific("中国能繁母猪存栏",       "lh", -1, 1.0, "能繁母猪存栏下降→利多生猪");

        // ─── 工业品 ───
        AddSpecific("中国新能源汽车产销数据",  "lc", 1, 0.8, "产销超预期→利多碳酸锂");

        // Replaces the empty list with the defaults and sets Version to 1. SaveStore then writes
        // the file and sets the initialized flag.
        store.Weights = defaults;
        store.Version = 1;
        SaveStore(store);
        return Task.CompletedTask;
    }
}

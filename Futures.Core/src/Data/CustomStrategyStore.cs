/*
 * Persists the shared FuturesStrategy.CustomVariants list as indented JSON in a Futures folder
 * under the user's application data directory. Load replaces the list contents under
 * CustomVariantsLock, and Save copies them under the same lock before writing. Both methods log
 * exceptions instead of throwing.
 */
using System.Text.Json;
using Futures.Core.Models;
using Futures.Core.Logging;
using Microsoft.Extensions.Logging;

namespace Futures.Core.Data;

/// <summary>
/// 自定义策略配置持久化存储。
/// 职责：从 JSON 文件加载/保存用户自定义的策略列表。
/// </summary>
public static class CustomStrategyStore
{
    private static readonly ILogger _logger = LogManager.CreateLogger("CustomStrategyStore");

    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Futures");

    private static readonly string StorePath = Path.Combine(AppDataDir, "custom_strategies.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// 从 JSON 文件加载自定义策略到 FuturesStrategy.CustomVariants。
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            var json = File.ReadAllText(StorePath);
            var list = JsonSerializer.Deserialize<List<FuturesStrategy>>(json, JsonOptions);
            // A missing file, a null result or an empty list returns early and leaves the current
            // in-memory variants untouched.
            if (list is not { Count: > 0 }) return;
            lock (FuturesStrategy.CustomVariantsLock)
            {
                FuturesStrategy.CustomVariants.Clear();
                foreach (var s in list)
                    FuturesStrategy.CustomVariants.Add(s);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Load error: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// 将 FuturesStrategy.CustomVariants 中的自定义策略保存到 JSON 文件。
    /// </summary>
    public static void Save()
    {
        try
        {
            if (!Directory.Exists(AppDataDir)) Directory.CreateDirectory(AppDataDir);
            List<FuturesStrategy> snapshot;
            // Only the copy is taken under the lock, so serialization and the file write do not
            // block other users of the list. WriteAllText replaces the whole file each time.
            lock (FuturesStrategy.CustomVariantsLock)
            {
                snapshot = FuturesStrategy.CustomVariants.ToList();
            }
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            File.WriteAllText(StorePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Save error: {Message}", ex.Message);
        }
    }
}

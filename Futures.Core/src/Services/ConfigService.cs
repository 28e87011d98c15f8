/*
 * Loads and saves AppConfig as an AES-CBC encrypted JSON file and caches the loaded object in
 * memory. Every public method takes the same lock, so reads, writes and cache resets never
 * interleave. Load serves the cache until Save replaces it or InvalidateCache or EnsureEncrypted
 * clears it. EnsureEncrypted rewrites a legacy plain-JSON file in encrypted form.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Futures.Core.Services;

/// <summary>
/// 应用配置服务：config/app_config.json（AES 加密），内存缓存
///
/// 文件格式：首行 "ENC1:" + Base64(IV + 密文)；密文为 AppConfig 的 JSON。
/// 密钥由固定的程序盐经 PBKDF2/SHA-256 派生，与机器无关，只防明文外泄，不是授权密钥。
/// 不带 "ENC1:" 前缀的文件按明文 JSON 读取（EnsureEncrypted 负责一次性转换）。
/// </summary>
public class ConfigService : IConfigService
{
    private const string EncryptedPrefix = "ENC1:";

    /// <summary>
    /// Derived once per process from fixed inputs, so every installation uses the same key;
    /// changing any input would stop existing ENC1 files from decrypting.
    /// </summary>
    private static readonly byte[] Key = Rfc2898DeriveBytes.Pbkdf2(
        "Futures.Desktop.AppConfig", Encoding.UTF8.GetBytes("Futures.Core.ConfigService.v1"),
        10000, HashAlgorithmName.SHA256, 32);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _configPath;
    private readonly object _lock = new();
    /// <summary>
    /// Load hands out this very instance, so a caller that mutates it changes what later Load calls
    /// return.
    /// </summary>
    private AppConfig? _cache;

    public ConfigService(string? configDirectory = null)
    {
        var dir = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config");
        _configPath = Path.Combine(dir, "app_config.json");
    }

    /// <summary>
    /// A missing file gives the defaults; a file that can't be read or decrypted throws.
    /// </summary>
    public AppConfig Load()
    {
        lock (_lock)
        {
            if (_cache != null) return _cache;
            // The defaults are cached but not written, so the file stays absent.
            if (!File.Exists(_configPath)) return _cache = new AppConfig();
            var text = File.ReadAllText(_configPath);
            var json = IsEncrypted(text) ? Decrypt(text) : text;
            // JSON members that are absent keep AppConfig's initializer defaults, and a literal
            // null yields a fresh default object.
            return _cache = JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
        }
    }

    public void Save(AppConfig config)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
            // A new random IV on each save means the same settings produce different file bytes
            // each time.
            File.WriteAllText(_configPath, Encrypt(JsonSerializer.Serialize(config, JsonOptions)));
            _cache = config;
        }
    }

    public void EnsureEncrypted()
    {
        lock (_lock)
        {
            if (!File.Exists(_configPath)) return;
            var text = File.ReadAllText(_configPath);
            if (IsEncrypted(text)) return;
            // The round trip through AppConfig drops any JSON members the class does not declare.
            var config = JsonSerializer.Deserialize<AppConfig>(text, JsonOptions) ?? new AppConfig();
            File.WriteAllText(_configPath, Encrypt(JsonSerializer.Serialize(config, JsonOptions)));
            // Clearing the cache forces the next Load to read the converted file.
            _cache = null;
        }
    }

    public void InvalidateCache()
    {
        lock (_lock) _cache = null;
    }

    private static bool IsEncrypted(string text) => text.StartsWith(EncryptedPrefix, StringComparison.Ordinal);

    private static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
        // The layout is a 16-byte IV followed by the ciphertext. For example, 10 bytes of JSON are
        // PKCS7-padded to 16, giving 32 bytes, 44 Base64 characters and 49 with the prefix.
        return EncryptedPrefix + Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    private static string Decrypt(string text)
    {
        // Trim tolerates surrounding whitespace, such as a trailing newline, after the prefix.
        var data = Convert.FromBase64String(text[EncryptedPrefix.Length..].Trim());
        using var aes = Aes.Create();
        aes.Key = Key;
        var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Encoding.UTF8.GetString(plain);
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Futures.Core.Services;

/// <summary>
/// 授权管理：机器码、激活码校验、试用期（config/trial.json）
///
/// 激活码须用厂商的校验密钥验证；本程序中没有该密钥，所以任何激活码（包括 license.json
/// 中保存的）都无法通过校验：Activate 一律拒绝，IsActivated 恒为 false。
/// </summary>
public class LicenseManager : ILicenseManager
{
    private readonly string _configDir;

    public LicenseManager(string? configDirectory = null)
    {
        _configDir = configDirectory ?? Path.Combine(AppContext.BaseDirectory, "config");
    }

    /// <summary>机器名 + 系统机器标识的 SHA-256，取前 8 字节，形如 XXXX-XXXX-XXXX-XXXX。</summary>
    public string GetMachineId()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + ReadSystemMachineGuid()));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(hash, i * 2, 2)));
    }

    public bool IsActivated() => Verify(ReadStoredCode()) != null;

    public LicenseInfo GetCurrentLicense() => Verify(ReadStoredCode()) ?? new LicenseInfo();

    public (bool Success, string Message, LicenseInfo? License) Activate(string activationCode)
    {
        if (string.IsNullOrWhiteSpace(activationCode)) return (false, "请输入激活码", null);
        var license = Verify(activationCode.Trim());
        return license == null
            ? (false, "激活码无效：无法校验此激活码", null)
            : (true, "激活成功", license);
    }

    /// <summary>
    /// Period from config/trial.json ({"period_start", "period_end", "signature"}, UTC); ActiveForma is
    /// true while now lies inside the period. No file, an unreadable one, or one whose signature can't
    /// be verified (like an activation code, a trial period needs the vendor's key, which this program
    /// does not hold): not found.
    /// </summary>
    public (bool Found, DateTime PeriodStart, DateTime PeriodEnd, bool ActiveForma) GetTrialInfo()
    {
        try
        {
            var path = Path.Combine(_configDir, "trial.json");
            if (!File.Exists(path)) return (false, default, default, false);
            var trial = JsonSerializer.Deserialize<TrialFile>(File.ReadAllText(path));
            if (trial == null || trial.PeriodEnd <= trial.PeriodStart || !VerifyTrial(trial)) return (false, default, default, false);
            var now = DateTime.UtcNow;
            return (true, trial.PeriodStart, trial.PeriodEnd, now >= trial.PeriodStart && now < trial.PeriodEnd);
        }
        catch (Exception)
        {
            return (false, default, default, false);
        }
    }

    public bool IsUsable() => IsActivated() || GetTrialInfo().ActiveForma;

    public int TrialRemainingDays()
    {
        var (found, _, end, active) = GetTrialInfo();
        return found && active ? (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays) : 0;
    }

    /// <summary>No licence can be verified, so no business scope applies beyond IsUsable.</summary>
    public bool IsModuleAuthorized(string module) => IsUsable();

    /// <summary>
    /// The vendor's verification key is not part of this program, so no code can be verified.
    /// </summary>
    private static LicenseInfo? Verify(string? activationCode) => null;

    /// <summary>For the same reason no trial file's signature can be verified.</summary>
    private static bool VerifyTrial(TrialFile trial) => false;

    /// <summary>Activation code kept in license.json ({"activation_code"}), if any.</summary>
    private string? ReadStoredCode()
    {
        try
        {
            var path = Path.Combine(_configDir, "license.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("activation_code", out var code) ? code.GetString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string ReadSystemMachineGuid()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
        }
        catch (Exception) { }
        return "";
    }

    private sealed class TrialFile
    {
        [JsonPropertyName("period_start")] public DateTime PeriodStart { get; set; }
        [JsonPropertyName("period_end")] public DateTime PeriodEnd { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
    }
}

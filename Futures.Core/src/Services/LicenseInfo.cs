/*
 * Describes the current licence, and derives its expiry check and display text from the type,
 * expiry date and permanent flag.
 */
namespace Futures.Core.Services;

/// <summary>授权信息（由 ILicenseManager 读取 / 激活时返回）。未设置到期日的空对象表示未激活。</summary>
public class LicenseInfo
{
    /// <summary>授权类型（如 试用 / 月度 / 年度 / 永久）</summary>
    public string LicenseType { get; set; } = "";
    /// <summary>
    /// Compared with UtcNow only when its Kind is Utc; otherwise the local clock is used.
    /// </summary>
    public DateTime ExpiryDate { get; set; }
    public bool IsPermanent { get; set; }

    /// <summary>有到期日、非永久，且已过到期时刻</summary>
    public bool IsExpired => !IsPermanent && ExpiryDate != default
        && ExpiryDate <= (ExpiryDate.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now);

    /// <summary>
    /// The permanent flag wins even when a date is set, and a default date reads 未激活.
    /// </summary>
    public string StatusText =>
        IsPermanent ? $"{LicenseType} · 永久授权"
        : ExpiryDate == default ? "未激活"
        : IsExpired ? $"{LicenseType} · 已于 {ExpiryDate:yyyy-MM-dd} 过期"
        : $"{LicenseType} · 有效期至 {ExpiryDate:yyyy-MM-dd}";
}

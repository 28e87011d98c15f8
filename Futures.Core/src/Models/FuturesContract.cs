/*
 * Links a contract symbol to its optional product id and expiry date.
 */
namespace Futures.Core.Models;

/// <summary>
/// 期货合约（futures 表）
/// </summary>
public class FuturesContract
{
    public string Symbol { get; set; } = "";
    public string? ProductId { get; set; }
    public DateTime ExpiryDate { get; set; }
}

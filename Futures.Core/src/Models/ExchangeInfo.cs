/*
 * Maps an exchange id to its display name.
 */
namespace Futures.Core.Models;

/// <summary>
/// 交易所
/// </summary>
public class ExchangeInfo
{
    public string ExchangeId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

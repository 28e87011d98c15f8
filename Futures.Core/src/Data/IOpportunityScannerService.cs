/*
 * Declares a scan across products with a minimum score that defaults to 6.
 */
using Futures.Core.Models;

namespace Futures.Core.Data;

public interface IOpportunityScannerService
{
    /// <summary>扫描全部品种，返回评分达标的机会列表（已按综合评分降序排序）</summary>
    Task<List<ProductOpportunity>> ScanAsync(int minScore = 6);
}

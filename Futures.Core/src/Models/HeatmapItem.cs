namespace Futures.Core.Models;

/// <summary>
/// 热力图展示单元格（按产品聚合的市场活跃度）
/// </summary>
public class HeatmapItem
{
    public string Id { get; set; } = "";
    public string ExchangeId { get; set; } = "";      // 所属交易所
    public string Sector { get; set; } = "";           // 所属品种分类 (如 黑色/有色/能化)
    public string ProductId { get; set; } = "";        // 产品分组键（如 CU）
    public string Symbol { get; set; } = "";           // 展示名称（如 沪铜(上期所)）
    public string Tooltip { get; set; } = "";           // 完整悬停信息
    /// <summary>
    /// Defaults to 1, so an item built without counting contracts still represents a single
    /// contract.
    /// </summary>
    public int ContractCount { get; set; } = 1;
    /// <summary>
    /// These prices are null when no quote or settlement is available. ChangeRate stays a plain
    /// double and defaults to 0 in that case.
    /// </summary>
    public decimal? LastPrice { get; set; }
    public decimal? PreSettlement { get; set; }
    public double ChangeRate { get; set; }
    /// <summary>热度颜色值 0-1，用于 ViewModel 绑定</summary>
    public double ColorStrength { get; set; }
}

namespace Futures.Core.Models;

/// <summary>
/// 板块-品种映射（sector_product_mapping）
/// </summary>
public class SectorProductMapping
{
    public int Id { get; set; }
    public int SectorId { get; set; }
    public string ProductId { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public string ProductName { get; set; } = "";
}

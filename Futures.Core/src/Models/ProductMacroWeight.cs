/*
 * Per-product macro event weights and the store that holds them with update time and version; each
 * weight starts active with weight 0.5 and a new 32-hex-digit id.
 */
namespace Futures.Core.Models;

public class ProductMacroWeight
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EventTitle { get; set; } = "";
    public string ProductId { get; set; } = "";
    public int Direction { get; set; }
    public double Weight { get; set; } = 0.5;
    public string Note { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class ProductMacroWeightStore
{
    public List<ProductMacroWeight> Weights { get; set; } = new();
    public DateTime LastUpdated { get; set; } = DateTime.Now;
    public int Version { get; set; } = 1;
}

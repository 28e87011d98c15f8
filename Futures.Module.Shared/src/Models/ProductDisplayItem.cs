/*
 * Product picker item; ToString returns DisplayName, so a control that shows the item as text
 * shows that name.
 */
namespace Futures.Module.Shared.Models;

public class ProductDisplayItem
{
    public string ProductId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ExchangeId { get; init; } = "";

    public override string ToString() => DisplayName;
}

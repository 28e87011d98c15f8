/*
 * Product id with an optional name, shown as "Name (Id)", or the id alone when the name is empty.
 */
namespace Futures.Core.Models;

public class ProductInfo
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";

    public string DisplayName => string.IsNullOrEmpty(ProductName)
        ? ProductId
        : $"{ProductName} ({ProductId})";
}

/*
 * One trading session of a product on an exchange, as start and end times with a CrossDay flag.
 */
namespace Futures.Core.Models;

public class ProductTradingHour
{
    public int Id { get; set; }
    public string ProductId { get; set; } = "";
    public string ExchangeId { get; set; } = "";
    public int SessionTypeId { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool CrossDay { get; set; }
}

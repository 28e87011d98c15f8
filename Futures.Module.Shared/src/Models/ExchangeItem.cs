/*
 * Exchange id with a display name; ToString returns the name for display.
 */
namespace Futures.Module.Shared.Models;

public class ExchangeItem
{
    public string ExchangeId { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public override string ToString() => DisplayName;
}

/*
 * One preset option leg; defaults are direction "BUY", quantity 1 and ratio 1.
 */
namespace Futures.Core.Models;

public class PresetLeg
{
	public int StrikeOffset { get; set; }
	public char OptionType { get; set; }
	public string Direction { get; set; } = "BUY";
	public int Quantity { get; set; } = 1;
	public int Ratio { get; set; } = 1;
}

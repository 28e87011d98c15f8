/*
 * Carries a product id and the name of the page to open for it.
 */
namespace Futures.Module.Shared.Navigation;

public class AnalysisPageSelection
{
    public string ProductId { get; set; } = "";

    public string TargetPage { get; set; } = "";
}

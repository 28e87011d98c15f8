/*
 * Pairs a product ID with the analysis page that should show it.
 */
namespace Futures.Module.Shared.Navigation;

public record AnalysisPageSelection(string ProductId, string TargetPage);

/*
 * Prism event that publishes an AnalysisPageSelection of product id and target page.
 */
using Prism.Events;

namespace Futures.Module.Shared.Navigation;

public class ProductSelectionRequestedEvent : PubSubEvent<AnalysisPageSelection>;

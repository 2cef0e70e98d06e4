/*
 * Immutable order record: provider, order id, location, receipt time and items are required; the
 * rest are optional, with Status defaulting to "new".
 */
namespace PrintAggregator.Core.Models;

public sealed record PrintAggregatorOrder(
    string Provider,
    string ProviderOrderId,
    string LocationId,
    DateTimeOffset ReceivedAt,
    IReadOnlyList<PrintAggregatorOrderItem> Items,
    string? OrderNumber = null,
    string? Channel = null,
    string? OrderType = null,
    string Status = "new",
    decimal? Total = null,
    string? Currency = null,
    PrintAggregatorCustomer? Customer = null);

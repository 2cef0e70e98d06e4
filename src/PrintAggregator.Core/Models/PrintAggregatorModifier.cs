/*
 * Immutable named modifier whose quantity and price default to null when omitted.
 */
namespace PrintAggregator.Core.Models;

public sealed record PrintAggregatorModifier(
    string Name,
    decimal? Quantity = null,
    decimal? Price = null);

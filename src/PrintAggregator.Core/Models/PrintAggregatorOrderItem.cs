/*
 * Immutable order line requiring name and quantity; price, notes and modifiers default to null.
 */
using System.Collections.Generic;

namespace PrintAggregator.Core.Models;

public sealed record PrintAggregatorOrderItem(
    string Name,
    decimal Quantity,
    decimal? Price = null,
    string? Notes = null,
    IReadOnlyList<PrintAggregatorModifier>? Modifiers = null);

/*
 * Immutable customer contact record; every field is optional and defaults to null.
 */
namespace PrintAggregator.Core.Models;

public sealed record PrintAggregatorCustomer(
    string? Name = null,
    string? Phone = null,
    string? Email = null,
    string? Address = null);

namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// One order's identity + size, used to explode a merged (aggregated) level.
/// </summary>
public readonly record struct MergedOrderRef(
    long OrderId,
    string? ClientOrderId,
    decimal Quantity,
    decimal DisplayQuantity);

/*
 * Carries the outcome of a stop/take registration; only Ok sets Order, so after OkCancelled or
 * Fail, Order is null despite its non-nullable type.
 */
namespace TradeSystem.Core.Trading;

/// <summary>
/// Result of a stop/take registration operation.
/// </summary>
public readonly struct StopTakeResult
{
    public bool Success { get; }
    public string? ErrorMessage { get; }
    public StopTakeOrder Order { get; }

    private StopTakeResult(bool success, string? error, StopTakeOrder order)
    {
        Success = success;
        ErrorMessage = error;
        Order = order;
    }

    public static StopTakeResult Ok(StopTakeOrder order) => new(true, null, order);
    /// <summary>
    /// Success is true here but Order is null, so Success alone does not mean an order exists.
    /// </summary>
    public static StopTakeResult OkCancelled() => new(true, null, null!);
    public static StopTakeResult Fail(string error) => new(false, error, null!);

    public override string ToString() =>
        Success ? $"Ok: {Order}" : $"Failed: {ErrorMessage}";
}

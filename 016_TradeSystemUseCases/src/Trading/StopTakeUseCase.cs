namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Stop-loss / take-profit entry of the <see cref="TradingUseCases"/> bundle. Moving an SL/TP line
/// is done by cancel + place through the other order use cases; the SL/TP state itself is kept by
/// the stop/take manager service.
/// </summary>
public sealed class StopTakeUseCase
{
}

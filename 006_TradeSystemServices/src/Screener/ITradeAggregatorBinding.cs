namespace TradeSystem.Services.Screener;

/// <summary>
/// Подписка, возвращаемая <see cref="TradeAggregator.Subscribe"/>; Dispose отписывает потребителя.
/// </summary>
public interface ITradeAggregatorBinding : IDisposable
{
}

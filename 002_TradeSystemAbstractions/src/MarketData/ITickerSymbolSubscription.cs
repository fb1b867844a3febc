namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Подписка на обновления тикеров от TickerStreamService
/// Подписчик определяет свои символы (все для скринера, valid+invalid для сигналов)
/// </summary>
public interface ITickerSymbolSubscription : IDisposable
{
    /// <summary>
    /// Установить список символов для подсчёта объёмов
    /// </summary>
    /// <param name="symbols">Набор символов (например, {"BTCUSDT", "ETHUSDT"})</param>
    void Update(IReadOnlyCollection<string> symbols);
}

using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.Screener;

/// <summary>
/// Общий сервис подсчёта объёмов и ценовых диапазонов по таймфреймам.
/// При ошибке запроса предыдущее состояние сохраняется.
/// </summary>
public interface IScreenerTimeframeOverlay
{
    /// <summary>
    /// Зарегистрировать подписчика. Подписчик сам вызывает Update() для своих символов.
    /// </summary>
    IScreenerOverlaySubscription RegisterSubscriber();

    /// <summary>
    /// Получить статистику для конкретного символа.
    /// </summary>
    TimeframeStats TryGet(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame);

    /// <summary>
    /// Событие обновления статистики. Аргумент — коллекция обновлённых записей overlay.
    /// </summary>
    event Action<IReadOnlyList<OverlayStatsUpdate>>? StatsBatchUpdated;
}

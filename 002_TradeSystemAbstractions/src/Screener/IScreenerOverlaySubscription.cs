namespace TradeSystem.Abstractions.Screener;

/// <summary>
/// Подписка на статистику таймфреймов.
/// Каждый подписчик вызывает Update() при смене инструмента или scope.
/// ScreenerTimeframeOverlay объединяет все подписки перед запросами к биржам.
/// </summary>
public interface IScreenerOverlaySubscription : IDisposable
{
    /// <summary>
    /// Обновление одним списком (высокий приоритет по умолчанию) — скринер.
    /// </summary>
    void Update(IReadOnlyCollection<OverlayKey> keys);

    /// <summary>
    /// Раздельные списки HighPriority/LowPriority — сигнальные уровни, график.
    /// LowPriority не прерывает выполнение HighPriority.
    /// </summary>
    void Update(IReadOnlyCollection<OverlayKey> highPriority, IReadOnlyCollection<OverlayKey> lowPriority);
}

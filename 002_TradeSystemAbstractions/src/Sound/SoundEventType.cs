namespace TradeSystem.Abstractions.Sound;

/// <summary>
/// Типы звуковых событий, генерируемых приложением.
/// </summary>
public enum SoundEventType
{
    /// <summary>Ордер размещён</summary>
    OrderPlaced,
    /// <summary>Ордер исполнен</summary>
    OrderFilled,
    /// <summary>Ордер частично исполнен</summary>
    OrderPartiallyFilled,
    /// <summary>Ордер отменён</summary>
    OrderCancelled,
    /// <summary>Ошибка ордера</summary>
    OrderError,
    /// <summary>Сигнальный уровень сработал</summary>
    SignalLevelTriggered,
    /// <summary>Подключение установлено</summary>
    Connected,
    /// <summary>Отключение</summary>
    Disconnected,
    /// <summary>Обнаружен большой объём</summary>
    LargeVolumeDetected,
    /// <summary>Выставлен ордер на закрытие</summary>
    OrderCloseLimitPlaced,
    /// <summary>Инструмент из набора Screener попал в WatchList</summary>
    ScreenerInstrumentMatched
}

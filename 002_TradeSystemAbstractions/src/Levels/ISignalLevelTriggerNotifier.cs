using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Уведомления о срабатывании сигнальных уровней
/// </summary>
public interface ISignalLevelTriggerNotifier
{
    /// <summary>
    /// Событие срабатывания сигнального уровня
    /// </summary>
    event EventHandler<SignalTriggeredEventArgs>? Triggered;

    /// <summary>
    /// Отправить уведомление о срабатывании
    /// </summary>
    void Notify(string instrumentKey, decimal price, SignalLevelDirection direction, decimal currentPrice);
}

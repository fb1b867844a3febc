/*
 * Passes signal-level crossings on to subscribers. Notify packs the instrument key, level price,
 * direction and current price into event arguments and raises Triggered synchronously, doing
 * nothing when there are no subscribers.
 */
using TradeSystem.Abstractions.Levels;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Levels;

public sealed class SignalLevelTriggerNotifier : ISignalLevelTriggerNotifier
{
    public event EventHandler<SignalTriggeredEventArgs>? Triggered;

    public void Notify(string instrumentKey, decimal price, SignalLevelDirection direction, decimal currentPrice)
    {
        Triggered?.Invoke(this, new SignalTriggeredEventArgs(instrumentKey, price, direction, currentPrice));
    }
}

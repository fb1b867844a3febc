using System;
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Coordinates WebSocket stream subscriptions for a specific exchange and market type.
/// </summary>
public interface IExchangeStreamCoordinator
{
    /// <summary>
    /// Exchange identifier.
    /// </summary>
    string ExchangeId { get; }

    /// <summary>
    /// Market type (Spot, Futures).
    /// </summary>
    MarketType MarketType { get; }

    /// <summary>
    /// Subscribes to the given stream.
    /// </summary>
    /// <param name="stream">Stream name (e.g. "btcusdt@trade").</param>
    /// <param name="onPayload">Callback invoked for each incoming payload on this stream.</param>
    /// <returns>Disposable that removes the subscription.</returns>
    IDisposable Subscribe(string stream, Action<string> onPayload);

    /// <summary>
    /// Пачечная подписка на набор streams.
    /// </summary>
    IBulkSubscription SubscribeMany(IReadOnlyDictionary<string, Action<string>> streamCallbacks);

    /// <summary>
    /// Resends subscription for the given stream.
    /// </summary>
    void ResendSubscribe(string stream);
}

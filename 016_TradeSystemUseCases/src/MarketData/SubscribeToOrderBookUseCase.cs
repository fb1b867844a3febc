/*
 * Connects a caller to the order book stream of one instrument and logs each stage with a session
 * id. Both methods find the stream service by exchange and market type through the factory and
 * throw InvalidOperationException when none exists. Execute subscribes at once and passes updates,
 * errors and completion to callbacks. GetOrderBookStream returns a cold observable that does the
 * lookup and opens a fresh upstream subscription each time something subscribes. Each returned
 * handle logs the disposal and then disposes the upstream subscription.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.UseCases.MarketData;

/// <summary>
/// ストリームオーダーブックを購読し、レベル2データを受信するユースケース
/// </summary>
public sealed class SubscribeToOrderBookUseCase
{
    private readonly IMarketDataStreamServiceFactory _serviceFactory;
    private readonly ILogger<SubscribeToOrderBookUseCase> _logger;

    public SubscribeToOrderBookUseCase(
        IMarketDataStreamServiceFactory serviceFactory,
        ILogger<SubscribeToOrderBookUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _logger = logger;
    }

    /// <summary>
    /// 他のレイヤー（ViewModel）から呼ばれる唯一の入口。ViewModel から購読を開始するための公開エントリポイント
    /// </summary>
    public IDisposable Execute(
        Instrument instrument,
        string sessionId,
        Action<OrderBookUpdate> onUpdate,
        Action<Exception>? onError = null,
        Action? onCompleted = null)
    {
        // The start is logged before the service lookup, so a failed lookup still leaves this
        // line, and the exception reaches the caller of Execute instead of onError.
        _logger.LogInformation(
            "SubscribeToOrderBook started: Session={SessionId}, Instrument={Symbol}",
            sessionId, instrument.DisplayName);

        // Factory経由で適切なExchangeのサービスを取得（同期的に取得）
        var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType)
            ?? throw new InvalidOperationException($"No market data stream service found for exchange '{instrument.ExchangeId}' and market type {instrument.MarketType}");

        // Serviceの購読メソッドを呼び出し（同期的にストリーム取得）
        var stream = service.SubscribeOrderBook(instrument.Symbol);

        // ストリームのデータを処理し、Disposableを返す
        var subscription = stream.Subscribe(
            snapshot =>
            {
                // Each update logs only bid and ask level counts and the last update id at Debug
                // level, not the book itself.
                _logger.LogDebug(
                    "OrderBook update: Session={SessionId}, Symbol={Symbol}, Bids={BidLevels}, Asks={AskLevels}, LastUpdateId={LastUpdateId}",
                    sessionId,
                    snapshot.Symbol.Value,
                    snapshot.Bids.Count,
                    snapshot.Asks.Count,
                    snapshot.LastUpdateId);
                // The snapshot is passed to onUpdate unchanged, on whichever thread the stream
                // delivers it.
                onUpdate(snapshot);
            },
            ex =>
            {
                _logger.LogError(ex,
                    "SubscribeToOrderBook error: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);
                // onError and onCompleted are optional; when null, the error or completion is only
                // logged.
                onError?.Invoke(ex);
            },
            () =>
            {
                _logger.LogInformation(
                    "SubscribeToOrderBook completed: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);
                onCompleted?.Invoke();
            });

        // 購読解除時のログとリソース解放
        // Disposableを返して購読解除を可能に
        return Disposable.Create(() =>
        {
            _logger.LogInformation(
                "SubscribeToOrderBook disposed: Session={SessionId}, Instrument={Symbol}",
                sessionId, instrument.DisplayName);

            // Disposing the returned handle first logs the disposal, then ends the upstream
            // subscription.
            subscription.Dispose();
        });
    }

    /// <summary>
    /// ストリームを返還（ViewModelなどから呼ばれる）
    /// </summary>
    public IObservable<OrderBookUpdate> GetOrderBookStream(Instrument instrument, string sessionId)
    {
        // Nothing happens until Subscribe is called; each subscriber triggers its own lookup,
        // start log and upstream subscription.
        return Observable.Create<OrderBookUpdate>(observer =>
        {
            _logger.LogInformation(
                "SubscribeToOrderBook started: Session={SessionId}, Instrument={Symbol}",
                sessionId, instrument.DisplayName);

            // Factory経由で適切なExchangeのサービスを取得（同期的に取得）
            var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType)
                ?? throw new InvalidOperationException($"No market data stream service found for exchange '{instrument.ExchangeId}' and market type {instrument.MarketType}");

            // Serviceの購読メソッドを呼び出し（同期的にストリーム取得）
            var stream = service.SubscribeOrderBook(instrument.Symbol);

            // ストリームのデータをそのままobserverに渡す
            var subscription = stream.Subscribe(observer);

            // The handle Observable.Create gives the subscriber; disposing it logs and ends that
            // subscriber's upstream subscription.
            return Disposable.Create(() =>
            {
                // Unlike Execute, this path logs no per-update Debug lines; updates, errors and
                // completion go straight to the observer.
                _logger.LogInformation(
                    "SubscribeToOrderBook disposed: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);

                subscription.Dispose();
            });
        });
    }
}

/*
 * Connects a caller to the live trade stream of one instrument and logs each stage with a session
 * id. Both methods ask the factory for the stream service matching the exchange and market type
 * and throw InvalidOperationException when none exists. Execute subscribes at once and passes each
 * trade, error and completion to callbacks. GetTradeStream instead returns a cold observable that
 * repeats the lookup and opens a new upstream subscription for every subscriber. Disposing either
 * returned handle logs and then ends the upstream subscription.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.UseCases.MarketData;

/// <summary>
/// ストリーム取引データを購読するユースケース
/// </summary>
public sealed class SubscribeToTradesUseCase
{
    private readonly IMarketDataStreamServiceFactory _serviceFactory;
    private readonly ILogger<SubscribeToTradesUseCase> _logger;

    public SubscribeToTradesUseCase(
        IMarketDataStreamServiceFactory serviceFactory,
        ILogger<SubscribeToTradesUseCase> logger)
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
        Action<Trade> onTrade,
        Action<Exception>? onError = null,
        Action? onCompleted = null)
    {
        // The start is logged before the service lookup; a missing service throws out of Execute
        // to the caller and never reaches onError.
        _logger.LogInformation(
            "SubscribeToTrades started: Session={SessionId}, Instrument={Symbol}",
            sessionId, instrument.DisplayName);

        // Factory経由で適切なExchangeのサービスを取得（同期的に取得）
        var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType)
            ?? throw new InvalidOperationException($"No market data stream service found for exchange '{instrument.ExchangeId}' and market type {instrument.MarketType}");

        // Serviceの購読メソッドを呼び出し（同期的にストリーム取得）
        var stream = service.SubscribeTrades(instrument.Symbol);

        // ストリームのデータを処理し、Disposableを返す
        var subscription = stream.Subscribe(
            trade =>
            {
                // Each trade's price, quantity and side are logged at Debug level, labelled with
                // the instrument's display name, before it is handed on.
                _logger.LogDebug(
                    "Trade received: Session={SessionId}, Symbol={Symbol}, Price={Price}, Qty={Qty}, Side={Side}",
                    sessionId,
                    instrument.DisplayName,
                    trade.Price.Value,
                    trade.Quantity.Value,
                    trade.Side);
                // The trade is passed to onTrade unchanged, on whichever thread the stream
                // delivers it.
                onTrade(trade);
            },
            ex =>
            {
                _logger.LogError(ex,
                    "SubscribeToTrades error: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);
                // onError and onCompleted may be null, in which case the event is only logged.
                onError?.Invoke(ex);
            },
            () =>
            {
                _logger.LogInformation(
                    "SubscribeToTrades completed: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);
                onCompleted?.Invoke();
            });

        // 購読解除時のログとリソース解放
        // Disposableを返して購読解除を可能に
        return Disposable.Create(() =>
        {
            _logger.LogInformation(
                "SubscribeToTrades disposed: Session={SessionId}, Instrument={Symbol}",
                sessionId, instrument.DisplayName);

            // Disposing the returned handle logs the disposal and then ends the upstream
            // subscription.
            subscription.Dispose();
        });
    }

    /// <summary>
    /// 取引ストリームを返還（ViewModelなどから呼ばれる）
    /// </summary>
    public IObservable<Trade> GetTradeStream(Instrument instrument, string sessionId)
    {
        // Deferred: no lookup or upstream subscription happens until Subscribe is called, and each
        // subscriber gets its own.
        return Observable.Create<Trade>(observer =>
        {
            _logger.LogInformation(
                "SubscribeToTrades started: Session={SessionId}, Instrument={Symbol}",
                sessionId, instrument.DisplayName);

            // Factory経由で適切なExchangeのサービスを取得（同期的に取得）
            var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType)
                ?? throw new InvalidOperationException($"No market data stream service found for exchange '{instrument.ExchangeId}' and market type {instrument.MarketType}");

            // Serviceの購読メソッドを呼び出し（同期的にストリーム取得）
            var stream = service.SubscribeTrades(instrument.Symbol);

            // ストリームのデータをそのままobserverに渡す
            var subscription = stream.Subscribe(observer);

            // 購読解除時のログ
            return Disposable.Create(() =>
            {
                // Runs when the subscriber disposes its subscription; this path logs no per-trade
                // Debug lines, since the observer receives trades, errors and completion directly.
                _logger.LogInformation(
                    "SubscribeToTrades disposed: Session={SessionId}, Instrument={Symbol}",
                    sessionId, instrument.DisplayName);

                subscription.Dispose();
            });
        });
    }
}

/*
 * Publishes USDT-futures positions as observables by merging a REST snapshot, live updates from
 * the futures.positions WebSocket channel, and REST re-reads after fills. All subscribers share
 * one subject and one WebSocket subscription. A counter guarded by _sync counts the subscribers:
 * the first one opens the channel, and when the last one leaves the subject is completed and
 * dropped. Each per-symbol subscriber gets its own symbol filter, its own fill-triggered resync
 * and its own initial snapshot. SubscribeAllPositions gets only the raw WebSocket updates. Dispose
 * tears down the shared state and blocks later WebSocket subscriptions.
 */
using System;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.Position;

/// <summary>
/// Поток позиции USDT-фьючерсов Gate.io (<c>IPositionStreamService</c>): снимок REST +
/// обновления WS-канала <c>futures.positions</c>, ресинк через REST после исполнения.
/// Ошибка REST-снимка не роняет поток: WS-данные всё равно поступают.
/// </summary>
public sealed class GateIoUsdtFuturesPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset, IDisposable
{
    private static readonly GateIoPrivateChannel PositionsChannel = GateIoPrivateChannel.FuturesAll("futures.positions");

    private readonly GateIoPrivateWebSocketClient _wsClient;
    private readonly GateIoUsdtFuturesPositionRestService _restService;
    private readonly IUserDataStreamService _userDataStream;
    private readonly ICredentialStorage _credentialStorage;
    private readonly GateIoContractSizeCache _contractSizes;
    private readonly ILogger<GateIoUsdtFuturesPositionStreamService> _logger;
    private readonly object _sync = new();

    /// <summary>
    /// Shared by all subscribers; it is set to null by Cleanup and created again on the next
    /// subscription.
    /// </summary>
    private System.Reactive.Subjects.Subject<GateIoUsdtFuturesPosition> _positionSubject;
    private IDisposable _wsSubscription;
    /// <summary>
    /// Incremented in EnsureSubscribed and decremented in Unsubscribe; it is clamped at zero so
    /// that an extra unsubscribe cannot leave it negative.
    /// </summary>
    private int _subscriberCount;
    private bool _disposed;

    public bool SupportsPositions => true;

    public GateIoUsdtFuturesPositionStreamService(
        GateIoPrivateWebSocketClient wsClient,
        GateIoUsdtFuturesPositionRestService restService,
        IUserDataStreamService userDataStream,
        ICredentialStorage credentialStorage,
        GateIoContractSizeCache contractSizes,
        ILogger<GateIoUsdtFuturesPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _restService = restService;
        _userDataStream = userDataStream;
        _credentialStorage = credentialStorage;
        _contractSizes = contractSizes;
        _logger = logger;
        _logger.LogInformation("[Service] [GateIo] [Futures] [Position] PositionStreamService инициализирован");
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("[Service] [GateIo] [Futures] [Position] Подписка на позицию: {Symbol}", symbol);

        // Размер контракта инструмента для нормализации size → base.
        _contractSizes.Seed(symbol, instrument.ContractSize);

        // The async overload passes a token that Rx cancels when the subscriber disposes; the
        // snapshot and resync calls use this token.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var subject = EnsureSubscribed();

            // The subscriber is attached to the subject before the snapshot is awaited so that no
            // update is lost during the REST call; a WebSocket update can therefore reach the
            // observer before the snapshot does.
            var wsSubscription = subject
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.Ordinal))
                .Subscribe(
                    position =>
                    {
                        _logger.LogInformation(
                            "[Service] [GateIo] [Futures] [Position] Обновление позиции: {Symbol} Amt={Amt}, Entry={Entry}, Lev={Lev}",
                            position.Symbol, position.PositionAmt, position.EntryPrice, position.Leverage);
                        observer.OnNext(position);
                    },
                    observer.OnError,
                    observer.OnCompleted);

            // После исполнения ордера перечитываем позицию через REST
            var execSubscription = _userDataStream.SubscribeExecutionReports()
                .Where(r => string.Equals(r.Symbol, symbol, StringComparison.Ordinal)
                            && (r.OrderStatus == OrderStatus.Filled
                                || (r.IsStandaloneFill && r.ExecutionType == ExecutionType.Trade)))
                .Throttle(TimeSpan.FromMilliseconds(400))
                .Subscribe(_ => ResyncAsync(symbol, observer, cancellationToken).ConfigureAwait(false));

            // Never throws except on cancellation, which it also catches, so a failed snapshot
            // still leaves the WebSocket forwarding in place.
            await LoadInitialAsync(symbol, observer, cancellationToken);

            // Forwarding and resync are stopped before the shared count is decremented, so that
            // Cleanup cannot complete the subject into a subscription that is still attached.
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                _logger.LogInformation(
                    "[Service] [GateIo] [Futures] [Position] Отписка от позиции: {Symbol}", symbol);
                wsSubscription.Dispose();
                execSubscription.Dispose();
                Unsubscribe();
            });
        });
    }

    /// <summary>
    /// No snapshot and no resync here: every WebSocket position for every contract is passed on as
    /// it arrives.
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        _logger.LogInformation("[Service] [GateIo] [Futures] [Position] SubscribeAllPositions");

        return Observable.Create<IPosition>(observer =>
        {
            var subject = EnsureSubscribed();
            var subscription = subject.Select(p => (IPosition)p).Subscribe(observer);

            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                subscription.Dispose();
                Unsubscribe();
            });
        });
    }

    /// <summary>
    /// Nothing is kept per exchange, so there is nothing to reset.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private System.Reactive.Subjects.Subject<GateIoUsdtFuturesPosition> EnsureSubscribed()
    {
        lock (_sync)
        {
            _subscriberCount++;
            _positionSubject ??= new System.Reactive.Subjects.Subject<GateIoUsdtFuturesPosition>();

            // A new WebSocket subscription is opened only when none exists and Dispose has not
            // run.
            if (_wsSubscription is null && !_disposed)
            {
                // Кеш мультипликаторов прогреваем заранее, до первых WS-сообщений.
                _ = _contractSizes.EnsureLoadedAsync();
                _wsSubscription = _wsClient.Subscribe(PositionsChannel, OnMessage);
            }

            return _positionSubject;
        }
    }

    private async Task LoadInitialAsync(
        string symbol,
        IObserver<IPosition> observer,
        CancellationToken cancellationToken)
    {
        try
        {
            // Without valid "GateIo" credentials the subscriber gets no snapshot at all, and
            // therefore no Empty position either, only WebSocket updates.
            var creds = await _credentialStorage.Get("GateIo");
            if (creds is null || !creds.IsValid)
            {
                _logger.LogDebug(
                    "[Service] [GateIo] [Futures] [Position] Нет credentials, REST snapshot пропущен: {Symbol}", symbol);
                return;
            }

            var position = await _restService.GetPosition(symbol, creds, cancellationToken);
            if (position is not null)
            {
                _logger.LogInformation(
                    "[Service] [GateIo] [Futures] [Position] REST начальная позиция: {Symbol} Amt={Amt}, Entry={Entry}, PnL={PnL}",
                    symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                observer.OnNext(position);
                return;
            }

            _logger.LogInformation(
                "[Service] [GateIo] [Futures] [Position] REST: нет открытой позиции {Symbol}", symbol);
            // Sends an explicit zero position so that the subscriber knows the symbol is flat even
            // when no WebSocket update ever comes.
            observer.OnNext(GateIoUsdtFuturesPosition.Empty(symbol));
        }
        catch (OperationCanceledException)
        {
            // Подписчик ушёл во время снимка
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Position] Ошибка REST snapshot: {Symbol}", symbol);
        }
    }

    private async Task ResyncAsync(
        string symbol,
        IObserver<IPosition> observer,
        CancellationToken cancellationToken)
    {
        try
        {
            var creds = await _credentialStorage.Get("GateIo");
            // Cancellation is checked before and after the REST call so that a subscriber that
            // disposed during the wait gets no further OnNext.
            if (creds is null || !creds.IsValid || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var position = await _restService.GetPosition(symbol, creds, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (position is null)
            {
                _logger.LogInformation(
                    "[Service] [GateIo] [Futures] [Position] REST-ресинк после исполнения: {Symbol} → позиции нет, эмит Empty",
                    symbol);
                // The fill closed the position: the REST list no longer contains the symbol, so a
                // zero position replaces the last one.
                observer.OnNext(GateIoUsdtFuturesPosition.Empty(symbol));
                return;
            }

            _logger.LogInformation(
                "[Service] [GateIo] [Futures] [Position] REST-ресинк после исполнения: {Symbol} Amt={Amt}",
                symbol, position.PositionAmt);
            observer.OnNext(position);
        }
        catch (OperationCanceledException)
        {
            // Ожидаемо при отмене ресинка (закрытие/освобождение потока)
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Position] Ошибка REST-ресинка: {Symbol}", symbol);
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            System.Reactive.Subjects.Subject<GateIoUsdtFuturesPosition> subject;
            lock (_sync)
            {
                // The subject is read under the lock and then used outside it; after Cleanup it is
                // null and the message is dropped.
                subject = _positionSubject;
            }

            if (subject is null)
            {
                return;
            }

            using var doc = JsonDocument.Parse(json);
            foreach (var el in GateIoUserDataMapping.ResultItems(doc.RootElement))
            {
                var contractName = GateIoJson.ReadString(el, "contract");
                var contractSize = _contractSizes.GetOrDefault(contractName);
                // Unlike the REST path, items with size 0 are passed on here, so a close arriving
                // over the WebSocket reaches subscribers; only items without a contract are
                // skipped.
                var position = GateIoUsdtFuturesPosition.FromJson(el, contractSize);
                if (position is not null)
                {
                    subject.OnNext(position);
                }
            }
        }
        catch (Exception ex)
        {
            // At most 300 characters of the raw message are logged, followed by "...".
            _logger.LogError(
                ex, "[Service] [GateIo] [Futures] [Position] Ошибка обработки futures.positions: {Preview}",
                json.Length > 300 ? $"{json[..300]}..." : json);
        }
    }

    private void Unsubscribe()
    {
        lock (_sync)
        {
            _subscriberCount--;
            // Cleanup runs inside the caller's lock; Dispose calls it under the same lock.
            if (_subscriberCount <= 0)
            {
                _subscriberCount = 0;
                Cleanup();
            }
        }
    }

    private void Cleanup()
    {
        _wsSubscription?.Dispose();
        _wsSubscription = null;
        // Completing the subject sends OnCompleted to every attached observer before the subject
        // is released.
        _positionSubject?.OnCompleted();
        _positionSubject?.Dispose();
        _positionSubject = null;
    }

    public void Dispose()
    {
        // A repeat call returns before taking the lock.
        if (_disposed)
        {
            return;
        }

        lock (_sync)
        {
            _disposed = true;
            Cleanup();
        }
    }
}

/*
 * Streams BingX USDT-M swap positions to subscribers over one ACCOUNT_UPDATE subscription on the
 * private WebSocket that all of them share. Incoming account events are pushed into a single
 * Subject, and each per-symbol subscription filters its symbol from it and maps it to IPosition.
 * Each per-symbol subscription also gets a REST snapshot at start and a REST check after every
 * filled order for that symbol. A subscriber count, guarded by _sync, decides when the socket
 * subscription and the Subject are created and when they are torn down, and Dispose ends both.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common.UserData;
using TradeSystem.Services.BingX.Common.UserData.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Position;

public sealed class BingXUsdtFuturesPositionStreamService : IPositionStreamService, IDisposable
{
    private const string AccountEvent = "ACCOUNT_UPDATE";

    private readonly BingXPrivateWebSocketClient _wsClient;
    private readonly BingXUsdtFuturesPositionRestService _restService;
    private readonly IUserDataStreamService _userDataStream;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<BingXUsdtFuturesPositionStreamService> _logger;

    /// <summary>
    /// Shared by all current subscribers; it is null while nobody is subscribed and is recreated by
    /// the next subscriber after cleanup.
    /// </summary>
    private Subject<BingXAccountWsPosition>? _positionSubject;
    /// <summary>
    /// Handle of the ACCOUNT_UPDATE subscription. Non-null means connected, which makes repeat
    /// calls to EnsureConnected a no-op.
    /// </summary>
    private IDisposable? _wsSubscription;
    /// <summary>
    /// Counts open subscriptions from both Subscribe methods. For example, two subscribers give 2.
    /// The first unsubscribe leaves 1 and keeps the socket, and the second drops the count to 0 and
    /// triggers cleanup.
    /// </summary>
    private int _subscriberCount;
    private bool _disposed;
    private readonly object _sync = new();

    public BingXUsdtFuturesPositionStreamService(
        BingXPrivateWebSocketClient wsClient,
        BingXUsdtFuturesPositionRestService restService,
        IUserDataStreamService userDataStream,
        ICredentialStorage credentialStorage,
        ILogger<BingXUsdtFuturesPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _restService = restService;
        _userDataStream = userDataStream;
        _credentialStorage = credentialStorage;
        _logger = logger;
        _logger.LogInformation("[Service] [BingX] [Swap] [Position] PositionStreamService инициализирован");
    }

    public bool SupportsPositions => true;

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("[Service] [BingX] [Swap] [Position] Подписка на позицию: {Symbol}", symbol);

        // The async overload lets the REST snapshot be awaited before the disposable is returned;
        // cancellationToken is cancelled if the subscriber disposes in the meantime.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            Subject<BingXAccountWsPosition> subject;
            lock (_sync)
            {
                _subscriberCount++;
                // Connected after the count rises, so a last subscriber leaving on another thread
                // cannot drop the socket under this one.
                EnsureConnected();
                // Created only if absent, so a later subscriber joins the same Subject that the
                // socket already feeds.
                _positionSubject ??= new Subject<BingXAccountWsPosition>();
                subject = _positionSubject;
            }

            // The symbol match ignores case, so "btc-usdt" in an event still reaches a "BTC-USDT"
            // subscriber.
            var wsSubscription = subject
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Select(BingXUsdtFuturesPosition.FromWsPosition)
                .Subscribe(
                    position =>
                    {
                        _logger.LogInformation(
                            "[Service] [BingX] [Swap] [Position] Обновление позиции: {Symbol} Amt={Amt}, Entry={Entry}, PnL={PnL}",
                            position.Symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                        observer.OnNext(position);
                    },
                    observer.OnError,
                    observer.OnCompleted);

            // Filled-trigger REST resync: при FILLED-отчёте по символу перечитываем позицию через REST.
            var execSubscription = _userDataStream
                .SubscribeExecutionReports()
                .Where(report => string.Equals(report.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                              && report.OrderStatus == OrderStatus.Filled)
                .Subscribe(report => _ = ResyncAfterFillAsync(symbol, observer, cancellationToken));

            // The WS and fill subscriptions already exist before this await, so updates arriving
            // during the REST call are passed on too; their order relative to the snapshot is not
            // fixed.
            var initPosition = LoadInitialPositionAsync(symbol, observer, cancellationToken);
            await initPosition;

            // Local subscriptions are disposed first and Unsubscribe runs last, so the shared
            // Subject is not completed while this subscriber is still attached to it.
            return Disposable.Create(() =>
            {
                _logger.LogInformation("[Service] [BingX] [Swap] [Position] Отписка от позиции: {Symbol}", symbol);
                wsSubscription.Dispose();
                execSubscription.Dispose();
                Unsubscribe();
            });
        });
    }

    /// <summary>
    /// Unlike SubscribePosition, this has no symbol filter, no REST snapshot and no fill-triggered
    /// resync. The Subject is passed straight to the observer, including its OnCompleted at
    /// cleanup.
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        _logger.LogInformation("[Service] [BingX] [Swap] [Position] SubscribeAllPositions (без фильтра по symbol)");

        return Observable.Create<IPosition>(observer =>
        {
            Subject<BingXAccountWsPosition> subject;
            lock (_sync)
            {
                _subscriberCount++;
                EnsureConnected();
                _positionSubject ??= new Subject<BingXAccountWsPosition>();
                subject = _positionSubject;
            }

            var subscription = subject
                .Select(p => BingXUsdtFuturesPosition.FromWsPosition(p))
                .Subscribe(observer);

            return Disposable.Create(() =>
            {
                subscription.Dispose();
                Unsubscribe();
            });
        });
    }

    /// <summary>
    /// Runs unawaited from the fill subscription, so its exceptions are logged here rather than
    /// raised. REST is used only to detect a closing: a null result sends Empty, while an open
    /// position is left to the WebSocket update and only logged.
    /// </summary>
    private async Task ResyncAfterFillAsync(
        string symbol, IObserver<IPosition> observer, CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _credentialStorage.Get("BingX");
            if (credentials is null || !credentials.IsValid)
                return;

            var dto = await _restService.GetPosition(symbol, credentials, cancellationToken);
            // Checked after the await, so nothing is pushed to an observer whose subscription was
            // disposed during the REST call.
            if (cancellationToken.IsCancellationRequested)
                return;

            if (dto is null)
            {
                // позиция закрыта — эмитим Empty
                _logger.LogInformation(
                    "[Service] [BingX] [Swap] [Position] Filled-trigger REST resync: {Symbol} → нет позиции на бирже, эмит Empty (закрытие)",
                    symbol);
                observer.OnNext(BingXUsdtFuturesPosition.Empty(symbol));
            }
            else
            {
                // позиция есть — WS update должен дойти, REST только лог
                _logger.LogDebug(
                    "[Service] [BingX] [Swap] [Position] Filled-trigger REST resync: {Symbol} → позиция открыта Amt={Amt} (доверяем WS update)",
                    symbol, dto.PositionAmt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Swap] [Position] Ошибка REST resync после Filled: {Symbol}", symbol);
        }
    }

    /// <summary>
    /// Emits exactly one value when credentials are valid and REST succeeds: the position, or Empty
    /// if none is open. Failures are logged and swallowed, so the subscription carries on with
    /// WebSocket updates only.
    /// </summary>
    private async Task LoadInitialPositionAsync(
        string symbol, IObserver<IPosition> observer, CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _credentialStorage.Get("BingX");
            if (credentials is null || !credentials.IsValid)
            {
                _logger.LogDebug("[Service] [BingX] [Swap] [Position] Нет credentials, REST snapshot пропущен: {Symbol}", symbol);
                return;
            }

            var dto = await _restService.GetPosition(symbol, credentials, cancellationToken);
            if (dto != null)
            {
                _logger.LogInformation(
                    "[Service] [BingX] [Swap] [Position] REST начальная позиция: {Symbol} Side={Side}, Amt={Amt}, Entry={Entry}, PnL={PnL}",
                    symbol, dto.PositionSide, dto.PositionAmt, dto.AvgPrice, dto.UnrealizedProfit);
                observer.OnNext(BingXUsdtFuturesPosition.FromRestDto(dto));
            }
            else
            {
                _logger.LogInformation("[Service] [BingX] [Swap] [Position] REST: нет открытой позиции {Symbol}", symbol);
                observer.OnNext(BingXUsdtFuturesPosition.Empty(symbol));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [BingX] [Swap] [Position] Ошибка загрузки начальной позиции REST: {Symbol}", symbol);
        }
    }

    private void EnsureConnected()
    {
        // Monitor locks are re-entrant, so this works when called from inside the lock already
        // held by the Subscribe methods.
        lock (_sync)
        {
            // After Dispose, no new socket subscription is made.
            if (_disposed || _wsSubscription is not null)
                return;

            _logger.LogInformation("[Service] [BingX] [Swap] [Position] Подписка на {Event} приватного WS", AccountEvent);
            _wsSubscription = _wsClient.Subscribe(AccountEvent, OnMessage);
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            var evt = JsonSerializer.Deserialize<BingXAccountWsEvent>(json);
            if (evt?.Account?.Positions is not { Count: > 0 })
                return;

            Subject<BingXAccountWsPosition>? subject;
            // The Subject reference is read under the lock, but OnNext runs outside it, so
            // subscriber callbacks never execute while _sync is held.
            lock (_sync) subject = _positionSubject;
            if (subject is null)
                return;

            foreach (var p in evt.Account.Positions)
            {
                if (string.IsNullOrEmpty(p.Symbol))
                    continue;
                subject.OnNext(p);
            }
        }
        catch (Exception ex)
        {
            // Only the first 300 characters of the payload go into the log, with "..." appended
            // when the payload is cut.
            var preview = json.Length > 300 ? json[..300] + "..." : json;
            _logger.LogError(ex, "[Service] [BingX] [Swap] [Position] Ошибка обработки ACCOUNT_UPDATE: {Preview}", preview);
        }
    }

    private void Unsubscribe()
    {
        lock (_sync)
        {
            // Each Subscribe increments the count and each disposal decrements it; reaching 0 or
            // below releases the socket subscription and the Subject.
            _subscriberCount--;
            if (_subscriberCount <= 0)
                CleanupSubscriptions();
        }
    }

    private void CleanupSubscriptions()
    {
        _wsSubscription?.Dispose();
        _wsSubscription = null;

        // OnCompleted runs before Dispose, so any observers still attached, for example when the
        // service itself is disposed, receive completion instead of silently stopping.
        _positionSubject?.OnCompleted();
        _positionSubject?.Dispose();
        _positionSubject = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        lock (_sync)
        {
            _disposed = true;
            CleanupSubscriptions();
        }
    }
}

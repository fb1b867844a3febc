/*
 * Streams USDT futures positions, for one symbol or for all of them, by combining a single shared
 * WS subscription to the positions topic with REST reads. One subject is created on first
 * subscription and torn down when the reference count falls to zero, and it fans each parsed
 * position.change push out to every subscriber. A per-symbol subscription filters that subject,
 * emits a REST snapshot (or Empty) at start, and repeats the REST read after filled executions
 * from the user data stream. Contract sizes are seeded from the instrument and passed per symbol
 * into the parsing of each push.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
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
using TradeSystem.Core.UserData;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Position;

// Позиция KuCoin Futures (USDT-M): приватный WS-топик /contract/positionAll
// (event position.change) + начальный снапшот и ресинк после исполнений через REST.
public sealed class KuCoinClassicFuturesPositionStreamService
    : IPositionStreamService, IActiveConnectionAwareReset, IDisposable
{
    public bool SupportsPositions => true;

    /// <summary>
    /// Guards _positionSubject, _wsSubscription and _subscriberCount; Cleanup relies on its callers
    /// already holding this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly KuCoinClassicPrivateWebSocketClient _wsClient;
    private readonly KuCoinClassicFuturesPositionRestService _restService;
    private readonly IUserDataStreamService _userDataStream;
    private readonly ICredentialStorage _credentialStorage;
    private readonly KuCoinContractSizeCache _contractSizes;
    private readonly ILogger<KuCoinClassicFuturesPositionStreamService> _logger;

    // Топик позиций по всем символам — одна подписка на аккаунт,
    // события фильтруем по символу подписчика
    private const string PositionsTopic = "/contract/positionAll";

    /// <summary>
    /// One subject shared by subscribers of both Subscribe methods; it is created lazily and set
    /// back to null when the last subscriber leaves, so a later subscription gets a fresh subject.
    /// </summary>
    private Subject<KuCoinClassicFuturesPosition>? _positionSubject;
    private IDisposable? _wsSubscription;
    /// <summary>
    /// Counts active subscriptions across SubscribePosition and SubscribeAllPositions; each
    /// EnsureSubscribed call is paired with exactly one Unsubscribe in the returned disposable.
    /// </summary>
    private int _subscriberCount;
    private bool _disposed;

    public KuCoinClassicFuturesPositionStreamService(
        KuCoinClassicPrivateWebSocketClient wsClient,
        KuCoinClassicFuturesPositionRestService restService,
        IUserDataStreamService userDataStream,
        ICredentialStorage credentialStorage,
        KuCoinContractSizeCache contractSizes,
        ILogger<KuCoinClassicFuturesPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _restService = restService;
        _userDataStream = userDataStream;
        _credentialStorage = credentialStorage;
        _contractSizes = contractSizes;
        _logger = logger;

        _logger.LogInformation("[Service] [KuCoin] [Futures] [Position] PositionStreamService инициализирован");
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("[Service] [KuCoin] [Futures] [Position] Подписка на позицию: {Symbol}", symbol);

        // шаг контракта из Instrument в кэш (multiple); затем EnsureLoadedAsync в EnsureSubscribed —
        // до WS-подписки, чтобы первые position.change использовали реальный мультипликатор
        _contractSizes.Seed(symbol, instrument.ContractSize);

        // With this async Create overload Rx cancels cancellationToken when the subscription is
        // disposed, which is what stops the snapshot and resync REST work after unsubscribe.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var subject = EnsureSubscribed();

            // WS-стрим событий. Подписка ПЕРВОЙ — не теряем push, пришедший пока ждём REST;
            // REST отдаёт начальный снапшот
            var wsSubscription = subject
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.Ordinal))
                .Subscribe(
                    position =>
                    {
                        _logger.LogInformation(
                            "[Service] [KuCoin] [Futures] [Position] Обновление позиции: {Symbol} Amt={Amt}, Entry={Entry}, Lev={Lev}",
                            position.Symbol, position.PositionAmt, position.EntryPrice, position.Leverage);
                        observer.OnNext(position);
                    },
                    observer.OnError,
                    observer.OnCompleted);

            // приватный execution-стрим аккаунта (фильтр: символ + Filled или отдельный fill Trade).
            // Throttle 400ms коалесит серию исполнений в один ресинк
            var execSubscription = _userDataStream.SubscribeExecutionReports()
                .Where(r => string.Equals(r.Symbol, symbol, StringComparison.Ordinal)
                            && (r.OrderStatus == OrderStatus.Filled
                                || (r.IsStandaloneFill && r.ExecutionType == ExecutionType.Trade)))
                .Throttle(TimeSpan.FromMilliseconds(400))
                .Subscribe(report =>
                {
                    // The resync is not awaited; ResyncAsync catches its own exceptions, and its
                    // result may reach the observer before or after WS pushes for the same change.
                    _ = ResyncAsync(symbol, observer, cancellationToken);
                });

            // Awaiting the snapshot delays returning the disposable, but the WS and execution
            // subscriptions are already live, so their events reach the observer meanwhile.
            await LoadInitialAsync(symbol, observer, cancellationToken);

            // Teardown drops the per-symbol filters first, then releases the shared count, which
            // may close the WS subscription and complete the subject.
            return Disposable.Create(() =>
            {
                _logger.LogInformation("[Service] [KuCoin] [Futures] [Position] Отписка от позиции: {Symbol}", symbol);
                wsSubscription.Dispose();
                execSubscription.Dispose();
                Unsubscribe();
            });
        });
    }

    public IObservable<IPosition> SubscribeAllPositions()
    {
        _logger.LogInformation("[Service] [KuCoin] [Futures] [Position] SubscribeAllPositions");

        // Unlike SubscribePosition there is no symbol filter, REST snapshot or resync: observers
        // see only WS pushes for every symbol, starting with the next one that arrives.
        return Observable.Create<IPosition>(observer =>
        {
            var subject = EnsureSubscribed();
            var subscription = subject
                .Select(p => (IPosition)p)
                .Subscribe(observer);

            return Disposable.Create(() =>
            {
                subscription.Dispose();
                Unsubscribe();
            });
        });
    }

    /// <summary>
    /// Returns a completed task without touching the subject, the WS subscription or the
    /// contract-size cache.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private Subject<KuCoinClassicFuturesPosition> EnsureSubscribed()
    {
        lock (_sync)
        {
            // Incremented on every call, even after Dispose, so the matching Unsubscribe keeps the
            // count balanced.
            _subscriberCount++;

            if (_positionSubject == null)
            {
                _positionSubject = new Subject<KuCoinClassicFuturesPosition>();
            }

            // The topic is subscribed only by the first caller and shared by later ones; after
            // Dispose no WS subscription is opened, so a subject created then receives no pushes.
            if (_wsSubscription == null && !_disposed)
            {
                // разрешаем contractSize символа перед стартом WS — иначе первые position.change
                // интерпретируются с мультипликатором по умолчанию
                _ = _contractSizes.EnsureLoadedAsync();
                _wsSubscription = _wsClient.Subscribe(PositionsTopic, OnMessage);
            }

            return _positionSubject;
        }
    }

    // начальный снапшот через REST: позиция по символу; нет позиции → Empty
    private async Task LoadInitialAsync(string symbol, IObserver<IPosition> observer, CancellationToken cancellationToken)
    {
        try
        {
            // Credentials are looked up under the "KuCoin" key on each call; missing or invalid
            // ones skip the snapshot, leaving the observer with WS pushes only, since ResyncAsync
            // makes the same check.
            var credentials = await _credentialStorage.Get("KuCoin");
            if (credentials == null || !credentials.IsValid)
            {
                _logger.LogDebug("[Service] [KuCoin] [Futures] [Position] Нет credentials, REST snapshot пропущен: {Symbol}", symbol);
                return;
            }

            var position = await _restService.GetPosition(symbol, credentials, cancellationToken);
            if (position != null)
            {
                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Position] REST начальная позиция: {Symbol} Amt={Amt}, Entry={Entry}, PnL={PnL}",
                    symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                observer.OnNext(position);
            }
            else
            {
                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Position] REST: нет открытой позиции {Symbol}", symbol);
                // Emitting Empty rather than nothing gives the subscriber an explicit flat state
                // for the symbol from the start.
                observer.OnNext(KuCoinClassicFuturesPosition.Empty(symbol));
            }
        }
        catch (OperationCanceledException)
        {
            // отписка — норма
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Position] Ошибка REST snapshot: {Symbol}", symbol);
        }
    }

    // ресинк через REST после исполнения ордера по символу
    private async Task ResyncAsync(string symbol, IObserver<IPosition> observer, CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _credentialStorage.Get("KuCoin");
            // Cancellation is checked both before and after the REST call, so a result that
            // arrives after unsubscribe is dropped instead of being pushed to a disposed observer.
            if (credentials == null || !credentials.IsValid || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var position = await _restService.GetPosition(symbol, credentials, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (position == null)
            {
                _logger.LogInformation(
                    "[Service] [KuCoin] [Futures] [Position] REST-ресинк после исполнения: {Symbol} → позиции нет, эмит Empty",
                    symbol);
                // No position after a fill is reported as Empty, so the subscriber's last non-zero
                // state is replaced.
                observer.OnNext(KuCoinClassicFuturesPosition.Empty(symbol));
                return;
            }

            _logger.LogInformation(
                "[Service] [KuCoin] [Futures] [Position] REST-ресинк после исполнения: {Symbol} Amt={Amt}",
                symbol, position.PositionAmt);
            observer.OnNext(position);
        }
        catch (OperationCanceledException)
        {
            // отписка — норма
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Position] Ошибка REST-ресинка: {Symbol}", symbol);
        }
    }

    // сырой пуш топика /contract/positionAll — парсим только event position.change
    // (позиции приходят по всем символам аккаунта, фильтр по символу делает подписчик)
    private void OnMessage(string json)
    {
        try
        {
            // The subject is copied under the lock and used outside it, so subscriber OnNext
            // handlers never run while _sync is held.
            Subject<KuCoinClassicFuturesPosition>? subject;
            lock (_sync)
            {
                subject = _positionSubject;
            }

            if (subject == null)
            {
                return;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Messages pass on only when subject is exactly "position.change" and data is a JSON
            // object; any other event on the topic is ignored.
            if (!string.Equals(KuCoinJson.ReadString(root, "subject"), "position.change", StringComparison.Ordinal)
                || !root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // The multiplier is looked up for each message by the symbol inside data, so each
            // symbol's position gets its own contract size; a null result from FromJson drops the
            // push.
            var position = KuCoinClassicFuturesPosition.FromJson(
                data, _contractSizes.GetOrDefault(KuCoinJson.ReadString(data, "symbol")));
            if (position != null)
            {
                subject.OnNext(position);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so one bad push does not break the WS handler; the
            // preview is capped, so a 1000-character message logs its first 300 characters plus
            // "...".
            _logger.LogError(ex, "[Service] [KuCoin] [Futures] [Position] Ошибка обработки position.change: {Preview}",
                json.Length > 300 ? json[..300] + "..." : json);
        }
    }

    private void Unsubscribe()
    {
        lock (_sync)
        {
            _subscriberCount--;

            // Clamping to zero keeps an extra Unsubscribe from driving the count negative;
            // reaching zero closes the WS subscription and completes the subject.
            if (_subscriberCount <= 0)
            {
                _subscriberCount = 0;
                Cleanup();
            }
        }
    }

    /// <summary>
    /// The caller must hold _sync. Completing before disposing lets any remaining observer see
    /// OnCompleted, and nulling both fields lets the next EnsureSubscribed start again.
    /// </summary>
    private void Cleanup()
    {
        _wsSubscription?.Dispose();
        _wsSubscription = null;

        _positionSubject?.OnCompleted();
        _positionSubject?.Dispose();
        _positionSubject = null;
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here; the first sets the flag under the lock so
        // EnsureSubscribed stops opening WS subscriptions.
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

/*
 * Turns MEXC Futures private websocket pushes into three reference-counted observable streams:
 * execution reports (fed by both the order and plan-order channels), position updates and balance
 * updates. Each of the three Subscribe methods raises a counter under _lock, opens its channels if
 * needed and joins a shared Subject. Disposing that subscription lowers the counter and, at zero,
 * disposes the channel subscriptions and completes and drops the subject, so a later subscriber
 * starts afresh. Every channel callback reads the data property of the JSON push, maps it and
 * calls OnNext outside the lock. Position pushes, and an open-positions load started by the first
 * position subscriber, also fill the margin-mode, leverage and position caches.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Futures.Position;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData.Dto;
using TradeSystem.Services.Mexc.Futures.UserData.Mapping;

namespace TradeSystem.Services.Mexc.Futures.UserData;

/// <summary>
/// Потоковый сервис пользовательских данных MEXC Futures.
/// Подписывает channel push.personal.order (ордера), push.personal.plan.order
/// (триггерные ордера), push.personal.position (позиции), push.personal.asset
/// (баланс) через WebSocket и выдаёт события в reactive-потоках.
/// </summary>
public sealed class MexcFuturesUserDataStreamService
    : IUserDataStreamService, IReconnectableUserDataStream
{
    /// <summary>
    /// Channel names passed to the websocket client; the order and plan-order channels are
    /// subscribed and released together and both feed the execution-report subject.
    /// </summary>
    private const string OrderChannel = "push.personal.order";
    private const string PlanOrderChannel = "push.personal.plan.order";
    private const string PositionChannel = "push.personal.position";
    private const string AssetChannel = "push.personal.asset";

    private readonly MexcFuturesPrivateWebSocketClient _wsClient;
    private readonly MexcFuturesContractMetadataCache _metadataCache;
    private readonly MexcFuturesMarginModeCache _marginModeCache;
    private readonly MexcFuturesLeverageCache _leverageCache;
    private readonly MexcFuturesPositionCache _positionCache;
    private readonly MexcFuturesOpenPositionsLoader _openPositionsLoader;
    private readonly ILogger<MexcFuturesUserDataStreamService> _logger;
    /// <summary>
    /// Guards the subjects, subscription handles, reference counts and _disposed; a C# lock is
    /// re-entrant on the same thread, so the Ensure methods can lock again while their callers
    /// already hold it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Set to 1 by the first position subscription and reset when the last position subscriber
    /// leaves, so the open positions are loaded from the exchange again when new subscribers
    /// arrive.
    /// </summary>
    private int _reconnecting;
    /// <summary>
    /// Created by the first subscriber of each stream and set to null when its count falls back to
    /// zero or on Dispose; callbacks copy the field under the lock and treat null as having no
    /// audience.
    /// </summary>
    private Subject<IExecutionReport>? _executionSubject;
    private Subject<IAccountPositionUpdate>? _positionSubject;
    private Subject<IBalanceUpdate>? _balanceSubject;
    /// <summary>
    /// Handles returned by the websocket client; disposing one ends that channel subscription.
    /// </summary>
    private IDisposable? _orderSubscription;
    private IDisposable? _planOrderSubscription;
    private IDisposable? _positionSubscription;
    private IDisposable? _balanceSubscription;
    /// <summary>
    /// Live subscriber counts per stream, with the order count covering both order channels; each
    /// Observable.Create subscription adds one and its disposal removes one.
    /// </summary>
    private int _orderRefCount;
    private int _positionRefCount;
    private int _balanceRefCount;
    private bool _disposed;

    public MexcFuturesUserDataStreamService(
        MexcFuturesPrivateWebSocketClient wsClient,
        MexcFuturesContractMetadataCache metadataCache,
        MexcFuturesMarginModeCache marginModeCache,
        MexcFuturesLeverageCache leverageCache,
        MexcFuturesPositionCache positionCache,
        MexcFuturesOpenPositionsLoader openPositionsLoader,
        ILogger<MexcFuturesUserDataStreamService> logger)
    {
        _wsClient = wsClient;
        _metadataCache = metadataCache;
        _marginModeCache = marginModeCache;
        _leverageCache = leverageCache;
        _positionCache = positionCache;
        _openPositionsLoader = openPositionsLoader;
        _logger = logger;
        _logger.LogInformation("MEXC Futures: создан.");
    }

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        return Observable.Create<IExecutionReport>(observer =>
        {
            // The websocket channel is opened under the lock after the reference count rises. After
            // Dispose this returns early, yet a fresh subject is still created and handed to the
            // observer, and nothing will ever push to it.
            Subject<IExecutionReport> subject;
            lock (_lock)
            {
                _orderRefCount++;
                EnsureOrderSubscription();
                // The lock is still held here, so an order push handled on another thread waits at
                // its own lock and then finds this subject rather than null.
                subject = _executionSubject ??= new Subject<IExecutionReport>();
            }

            // Subscribed after the lock is released; a Subject does not replay, so the observer
            // receives only reports pushed from this point on.
            var subscription = subject.Subscribe(observer);

            // The observer is detached before the count is lowered, so it does not receive the
            // OnCompleted sent when the count reaches zero.
            return Disposable.Create(() =>
            {
                subscription.Dispose();
                OnOrderSubscriberDisposed();
            });
        });
    }

    private void EnsureOrderSubscription()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // The ??= keeps one websocket subscription per channel however many subscribers
            // arrive; the callback runs once for every push on the channel.
            _orderSubscription ??= _wsClient.Subscribe(OrderChannel, json =>
            {
                // Observers run synchronously inside OnNext, so a parse, mapping or observer
                // exception is caught and logged here instead of escaping to the websocket client.
                try
                {
                    // Only the data property of the push is used; a message without it is ignored,
                    // and the property's raw text is deserialized a second time into the DTO.
                    using var document = JsonDocument.Parse(json);
                    if (!document.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        return;
                    }

                    var dto = JsonSerializer.Deserialize<MexcFuturesOrderUpdateDto>(dataElement.GetRawText());
                    if (dto == null)
                    {
                        return;
                    }

                    Subject<IExecutionReport>? subject;
                    // The subject is read under the lock but OnNext is called after the lock is
                    // released, so observer code never runs while _lock is held.
                    lock (_lock)
                    {
                        subject = _executionSubject;
                    }

                    if (subject == null)
                    {
                        return;
                    }

                    // A null report from the mapper, which also consults the contract metadata
                    // cache, is dropped without logging.
                    var report = MexcFuturesOrderUpdateMapper.Map(dto, _metadataCache);
                    if (report != null)
                    {
                        _logger.LogInformation(
                            "ОБНОВЛЕНИЕ ОРДЕРА: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}",
                            report.OrderId, report.Symbol, report.Side, report.OrderStatus);
                        subject.OnNext(report);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Ошибка обработки обновления ордера MEXC Futures");
                }
            });

            // Plan orders use their own DTO and mapper but push into the same execution subject,
            // so subscribers see both kinds of report in one stream.
            _planOrderSubscription ??= _wsClient.Subscribe(PlanOrderChannel, json =>
            {
                try
                {
                    using var document = JsonDocument.Parse(json);
                    if (!document.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        return;
                    }

                    var dto = JsonSerializer.Deserialize<MexcFuturesPlanOrderUpdateDto>(dataElement.GetRawText());
                    if (dto == null)
                    {
                        return;
                    }

                    Subject<IExecutionReport>? subject;
                    lock (_lock)
                    {
                        subject = _executionSubject;
                    }

                    if (subject == null)
                    {
                        return;
                    }

                    var report = MexcFuturesPlanOrderUpdateMapper.Map(dto, _metadataCache);
                    if (report != null)
                    {
                        _logger.LogInformation(
                            "ОБНОВЛЕНИЕ ТРИГГЕРНОГО ОРДЕРА: OrderId={OrderId}, Symbol={Symbol}, Side={Side}, StopPrice={StopPrice}, Status={Status}",
                            report.OrderId, report.Symbol, report.Side, report.StopPrice, report.OrderStatus);
                        subject.OnNext(report);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Ошибка обработки обновления триггерного ордера MEXC Futures");
                }
            });
        }
    }

    private void OnOrderSubscriberDisposed()
    {
        lock (_lock)
        {
            _orderRefCount--;
            if (_orderRefCount > 0)
            {
                return;
            }

            // At zero both order channels are released and the subject is completed and dropped;
            // the next SubscribeExecutionReports call creates fresh ones.
            _orderSubscription?.Dispose();
            _orderSubscription = null;
            _planOrderSubscription?.Dispose();
            _planOrderSubscription = null;
            _executionSubject?.OnCompleted();
            _executionSubject?.Dispose();
            _executionSubject = null;
        }
    }

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        return Observable.Create<IAccountPositionUpdate>(observer =>
        {
            Subject<IAccountPositionUpdate> subject;
            lock (_lock)
            {
                _positionRefCount++;
                EnsurePositionSubscription();
                subject = _positionSubject ??= new Subject<IAccountPositionUpdate>();
            }

            var subscription = subject.Subscribe(observer);

            return Disposable.Create(() =>
            {
                subscription.Dispose();
                OnPositionSubscriberDisposed();
            });
        });
    }

    private void EnsurePositionSubscription()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _positionSubscription ??= _wsClient.Subscribe(PositionChannel, json =>
            {
                try
                {
                    using var document = JsonDocument.Parse(json);
                    if (!document.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        return;
                    }

                    var dto = JsonSerializer.Deserialize<MexcFuturesPositionUpdateDto>(dataElement.GetRawText());
                    // Pushes without a symbol are skipped before any cache is touched, since every
                    // cache below is keyed by symbol.
                    if (dto == null || string.IsNullOrEmpty(dto.Symbol))
                    {
                        return;
                    }

                    // Only codes 1 and 2 reach the margin-mode cache, the same codes the
                    // open-positions load writes (1 when isolated); any other value leaves the
                    // cached mode unchanged.
                    if (dto.OpenType is 1 or 2)
                    {
                        _marginModeCache.Set(dto.Symbol, dto.OpenType);
                    }

                    // Zero or negative leverage is not cached, so the previously cached value
                    // stays.
                    if (dto.Leverage > 0)
                    {
                        _leverageCache.Set(dto.Symbol, dto.Leverage);
                    }

                    // The margin-mode and leverage caches are already updated even if the mapper
                    // now rejects the update.
                    var update = MexcFuturesPositionUpdateMapper.Map(dto, _metadataCache);
                    if (update == null)
                    {
                        return;
                    }

                    // Синхронно обновляем PositionCache до OnNext.
                    _positionCache.Set(update.Symbol, update.PositionAmt, update.PositionId);

                    Subject<IAccountPositionUpdate>? subject;
                    lock (_lock)
                    {
                        subject = _positionSubject;
                    }

                    if (subject == null)
                    {
                        return;
                    }

                    // Falls back to the local clock when the push carries no positive time: an
                    // UpdateTime of 0 becomes the current Unix time in milliseconds.
                    var updateTime = dto.UpdateTime > 0
                        ? dto.UpdateTime
                        : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    _logger.LogInformation(
                        "ОБНОВЛЕНИЕ ПОЗИЦИИ: Symbol={Symbol}, Side={Side}, Amt={PositionAmt}, EntryPrice={EntryPrice}, Leverage={Leverage}, OpenType={OpenType}, PositionId={PositionId}",
                        update.Symbol, update.PositionSide, update.PositionAmt, update.EntryPrice,
                        update.Leverage, dto.OpenType, update.PositionId);
                    subject.OnNext(new MexcFuturesAccountPositionUpdate(updateTime, update));
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Ошибка обработки обновления позиции MEXC Futures");
                }
            });
        }

        // This runs while the caller still holds _lock, and the disposed return above exits the
        // method, so no load starts after Dispose. CompareExchange returns the old value: the
        // first caller sees 0, writes 1 and starts the load; later callers see 1 and skip it.
        if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) == 0)
        {
            // The load runs on the thread pool and is not awaited, so the subscriber gets its
            // subject at once; live pushes and loaded positions may reach it in either order.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Awaited without holding _lock; the lock is taken only briefly afterwards to
                    // read the current subject, so a slow exchange request blocks no other
                    // subscriber.
                    var list = await _openPositionsLoader.LoadAsync().ConfigureAwait(false);

                    Subject<IAccountPositionUpdate>? subject;
                    lock (_lock)
                    {
                        subject = _positionSubject;
                    }

                    // If every position subscriber left while loading, the loaded positions are
                    // discarded, and the caches below are not updated either.
                    if (subject == null)
                    {
                        return;
                    }

                    // One timestamp taken after the load completes is shared by every loaded
                    // position.
                    var updateTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    foreach (var pos in list)
                    {
                        // Each loaded position refreshes the same three caches the push path
                        // fills, with Isolated mapped to margin-mode code 1 and everything else to
                        // 2.
                        _positionCache.Set(pos.Symbol, pos.PositionAmt, pos.PositionId);
                        _marginModeCache.Set(pos.Symbol, pos.Isolated ? 1 : 2);
                        if (pos.Leverage > 0)
                        {
                            _leverageCache.Set(pos.Symbol, pos.Leverage);
                        }

                        _logger.LogInformation(
                            "ПОЗИЦИЯ ИЗ EXCHANGE: Symbol={Symbol}, Side={Side}, Amt={PositionAmt}, EntryPrice={EntryPrice}, Leverage={Leverage}, Isolated={Isolated}, PositionId={PositionId}",
                            pos.Symbol, pos.PositionSide, pos.PositionAmt, pos.EntryPrice,
                            pos.Leverage, pos.Isolated, pos.PositionId);
                        subject.OnNext(new MexcFuturesAccountPositionUpdate(updateTime, pos));
                    }
                }
                catch (Exception exception)
                {
                    // A failed load is only logged and emits nothing; pushes from the position
                    // channel still flow to subscribers.
                    _logger.LogError(exception, "Ошибка загрузки текущих позиций MEXC");
                }
            });
        }
    }

    private void OnPositionSubscriberDisposed()
    {
        lock (_lock)
        {
            _positionRefCount--;
            if (_positionRefCount > 0)
            {
                return;
            }

            _positionSubscription?.Dispose();
            _positionSubscription = null;
            _positionSubject?.OnCompleted();
            _positionSubject?.Dispose();
            _positionSubject = null;
            // The flag is reset under the same lock that the next EnsurePositionSubscription call
            // runs inside, so the next first subscriber reliably starts a new load.
            Interlocked.Exchange(ref _reconnecting, 0);
        }
    }

    /// <summary>
    /// Потоковый источник Asset Distribution — push.personal.asset (баланс).
    /// </summary>
    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
    {
        return Observable.Create<IBalanceUpdate>(observer =>
        {
            Subject<IBalanceUpdate> subject;
            lock (_lock)
            {
                _balanceRefCount++;
                EnsureAssetSubscription();
                subject = _balanceSubject ??= new Subject<IBalanceUpdate>();
            }

            var subscription = subject.Subscribe(observer);

            return Disposable.Create(() =>
            {
                subscription.Dispose();
                OnBalanceSubscriberDisposed();
            });
        });
    }

    private void EnsureAssetSubscription()
    {
        lock (_lock)
        {
            // An explicit null check is used here instead of ??=; the effect is the same, with at
            // most one asset channel subscription at a time.
            if (_disposed || _balanceSubscription != null)
            {
                return;
            }

            _balanceSubscription = _wsClient.Subscribe(AssetChannel, json =>
            {
                try
                {
                    using var document = JsonDocument.Parse(json);
                    if (!document.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        return;
                    }

                    var dto = JsonSerializer.Deserialize<MexcFuturesAssetUpdateDto>(dataElement.GetRawText());
                    if (dto == null)
                    {
                        return;
                    }

                    // Any time carried in the asset DTO is not used; each balance update is
                    // stamped with the local clock in Unix milliseconds when the push is handled.
                    var eventTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var update = MexcFuturesAssetUpdateMapper.Map(dto, eventTime);
                    // Null from the mapper means a missing or empty currency, and the push is
                    // dropped.
                    if (update == null)
                    {
                        return;
                    }

                    Subject<IBalanceUpdate>? subject;
                    lock (_lock)
                    {
                        subject = _balanceSubject;
                    }

                    if (subject == null)
                    {
                        return;
                    }

                    _logger.LogInformation(
                        "ОБНОВЛЕНИЕ БАЛАНСА: Asset={Asset}, Available={AvailableBalance}, Frozen={FrozenBalance}, Equity={Equity}",
                        update.Asset, update.AvailableBalance, update.FrozenBalance, update.Equity);
                    subject.OnNext(update);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Ошибка обработки обновления баланса MEXC Futures");
                }
            });
        }
    }

    private void OnBalanceSubscriberDisposed()
    {
        lock (_lock)
        {
            _balanceRefCount--;
            if (_balanceRefCount > 0)
            {
                return;
            }

            // At zero the asset channel is released and the balance subject is completed and
            // dropped, so the next subscriber opens both again.
            _balanceSubscription?.Dispose();
            _balanceSubscription = null;
            _balanceSubject?.OnCompleted();
            _balanceSubject?.Dispose();
            _balanceSubject = null;
        }
    }

    /// <summary>
    /// Потоковый источник списков ордеров для MEXC Futures не поддерживается: возвращается пустой поток.
    /// </summary>
    public IObservable<IListStatusUpdate> SubscribeListStatus()
    {
        // Observable.Empty completes immediately on subscription; nothing is counted and no
        // channel is opened.
        return Observable.Empty<IListStatusUpdate>();
    }

    /// <summary>
    /// Read from the shared string table on each access; nothing is stored in the service.
    /// </summary>
    public string ExchangeId => StringTable.GetString1();

    /// <summary>
    /// Принудительный реконнект WebSocket MEXC Futures.
    /// </summary>
    public Task ReconnectAsync()
    {
        _logger.LogInformation("MEXC Futures: ReconnectAsync вызван — нет внешнего ListenKey, форсируем реконнект WS.");
        // Only the disposed check needs the lock, and ForceReconnect is called after the lock is
        // released; both paths return an already completed task that carries no reconnect outcome.
        lock (_lock)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }
        }

        _wsClient.ForceReconnect();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        lock (_lock)
        {
            // Set first and under the lock, so Ensure calls that run afterwards return without
            // opening channels; the reference counts are left as they are.
            _disposed = true;

            _logger.LogInformation("Освобождение ресурсов MEXC Futures UserDataStreamService...");

            _orderSubscription?.Dispose();
            _planOrderSubscription?.Dispose();
            _positionSubscription?.Dispose();
            _balanceSubscription?.Dispose();

            // Completing each subject sends OnCompleted to every attached observer before the
            // subject is disposed and cleared, so callbacks that still fire find null and return.
            _executionSubject?.OnCompleted();
            _executionSubject?.Dispose();
            _executionSubject = null;

            _positionSubject?.OnCompleted();
            _positionSubject?.Dispose();
            _positionSubject = null;

            _balanceSubject?.OnCompleted();
            _balanceSubject?.Dispose();
            _balanceSubject = null;
        }
    }
}

/*
 * Streams Bybit linear position updates to Rx subscribers by sharing one Subject that is fed from
 * a single subscription to a topic on the private WebSocket client. Each subscription, per-symbol
 * or all-symbol, increments a shared counter under _lock, lazily creates the Subject and calls
 * EnsureWsSubscribed. Disposing a subscription decrements the counter, and at zero Cleanup tears
 * down the WebSocket subscription and completes the Subject. Incoming JSON goes through
 * ProcessMessage, which forwards items to the Subject. Per-symbol subscribers also get a one-off
 * REST snapshot, which is dropped if a live update arrived first.
 */
using App.Text;
using Microsoft.Extensions.Logging;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit.Common.Dto;

namespace TradeSystem.Services.Bybit.Linear.Position;

/// <summary>
/// Bybit Linear position streaming via shared Private WebSocket.
/// Subscribes to "position" topic on the shared WS client.
/// </summary>
public sealed class BybitLinearPositionStreamService : IPositionStreamService, IDisposable
{
    /// <summary>
    /// Topic name passed to the shared WebSocket client; ProcessMessage is registered as its
    /// handler.
    /// </summary>
    private const string topic = "position";
    private readonly BybitPrivateWebSocketClient _wsClient;
    private readonly BybitLinearPositionRestService _restService;
    private readonly ILogger<BybitLinearPositionStreamService> _logger;
    /// <summary>
    /// Guards _subject, _wsSubscription and _subscriberCount, which are read and changed by
    /// subscription, disposal and the WebSocket callback.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Shared by all subscribers. It is null before the first subscriber and after Cleanup, and the
    /// next subscriber then creates a fresh one.
    /// </summary>
    private Subject<BybitPositionItemDto>? _subject;
    private IDisposable? _wsSubscription;
    /// <summary>
    /// Counts active subscriptions of both kinds; DecrementSubscriber runs Cleanup once it drops to
    /// zero or below.
    /// </summary>
    private int _subscriberCount;
    /// <summary>
    /// Set by Dispose so that EnsureWsSubscribed stops attaching new WebSocket subscriptions.
    /// </summary>
    private bool _disposed;

    public bool SupportsPositions => true;

    public BybitLinearPositionStreamService(
        BybitPrivateWebSocketClient wsClient,
        BybitLinearPositionRestService restService,
        ILogger<BybitLinearPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _restService = restService;
        _logger = logger;
        _logger.LogInformation("Created Bybit.Linear PositionStreamService (Private WS)");
    }

    /// <summary>Subscribe to position updates for a specific instrument.</summary>
    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("SubscribePosition called for {Symbol}", symbol);
        
        // Async overload: the REST snapshot is awaited before the disposable is returned, and ct
        // is passed on to the REST call.
        return Observable.Create<IPosition>(async (observer, ct) =>
        {
            Subject<BybitPositionItemDto> subject;
            lock (_lock)
            {
                // Counted before the WebSocket subscription is ensured; the disposable returned
                // below undoes this increment.
                _subscriberCount++;
                if (_subject == null)
                    _subject = new Subject<BybitPositionItemDto>();
                subject = _subject;
            }

            // Lazy subscribe to WS topic
            EnsureWsSubscribed();

            var gate = new object();
            var liveSeen = false;
            // Symbols are matched case-insensitively, so "btcusdt" and "BTCUSDT" reach the same
            // subscriber. Completing the shared subject in Cleanup also completes this observer.
            var subscription = subject
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Select(p => (IPosition)new BybitLinearPosition(p))
                .Subscribe(
                    position =>
                    {
                        _logger.LogInformation(
                            StringTable.GetString271(),
                            position.Symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                        // gate serializes live and snapshot emissions to this observer and makes
                        // liveSeen visible to the snapshot callback.
                        lock (gate)
                        {
                            liveSeen = true;
                            observer.OnNext(position);
                        }
                    },
                    observer.OnError,
                    observer.OnCompleted);

            // Runs after the live subscription is attached; the snapshot is skipped once a live
            // update has been delivered, so an older value never follows a newer one.
            await SubscribeToPositionInternal(symbol, Observer.Create<IPosition>(p =>
            {
                lock (gate)
                {
                    if (!liveSeen)
                        observer.OnNext(p);
                }
            }), ct);

            return Disposable.Create(() =>
            {
                _logger.LogInformation("Position WS subscription disposed for {Symbol}", symbol);
                subscription.Dispose();
                DecrementSubscriber();
            });
        });
    }

    /// <summary>Subscribe to position updates for all instruments.</summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        _logger.LogInformation("SubscribeAllPositions called");
        // Unlike SubscribePosition, there is no REST snapshot and no symbol filter; every item on
        // the shared subject is forwarded.
        return Observable.Create<IPosition>(observer => SubscribeToAllPositionsInternal(observer));
    }

    /// <summary>
    /// Emits one REST snapshot for symbol to observer, or nothing if the call throws. Errors are
    /// logged and never reach observer, so the live stream keeps running.
    /// </summary>
    private async Task SubscribeToPositionInternal(
        string symbol,
        IObserver<IPosition> observer,
        CancellationToken ct)
    {
        // Fetch current position via REST
        try
        {
            var currentPosition = await _restService.GetPosition(symbol, ct);
            if (currentPosition != null)
            {
                _logger.LogInformation(
                    "Emitting initial REST position: Symbol={Symbol}, Side={Side}, Size={Size}, AvgPrice={AvgPrice}",
                    symbol, currentPosition.Side, currentPosition.Size, currentPosition.EffectiveEntryPrice);
                observer.OnNext(new BybitLinearPosition(currentPosition));
            }
            else
            {
                _logger.LogInformation("No initial position for {Symbol}, emitting empty", symbol);
                // A missing position is reported as a flat placeholder with Side "None" and zero
                // size, price and PnL, so subscribers still get an initial value.
                observer.OnNext(new BybitLinearPosition(new BybitPositionItemDto
                {
                    Symbol = symbol,
                    Side = "None",
                    Size = "0",
                    EntryPrice = "0",
                    UnrealisedPnl = "0"
                }));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching initial position for {Symbol}", symbol);
        }
    }

    private IDisposable SubscribeToAllPositionsInternal(IObserver<IPosition> observer)
    {
        Subject<BybitPositionItemDto> subject;
        lock (_lock)
        {
            _subscriberCount++;
            if (_subject == null)
                _subject = new Subject<BybitPositionItemDto>();
            subject = _subject;
        }

        // Lazy subscribe to WS topic
        EnsureWsSubscribed();

        var subscription = subject
            .Select(p => (IPosition)new BybitLinearPosition(p))
            .Subscribe(observer);

        return Disposable.Create(() =>
        {
            subscription.Dispose();
            DecrementSubscriber();
        });
    }

    /// <summary>
    /// Lazily subscribe to Private WS position topic on first subscriber.
    /// </summary>
    private void EnsureWsSubscribed()
    {
        // Both checks run under _lock, so concurrent first subscribers attach at most one
        // WebSocket subscription.
        lock (_lock)
        {
            if (_disposed || _wsSubscription != null)
                return;

            _logger.LogInformation("Subscribing to Private WS position topic");
            _wsSubscription = _wsClient.Subscribe(topic, ProcessMessage);
        }
    }

    /// <summary>
    /// Process incoming position data from Private WS.
    /// For multi-position messages, deduplicate by symbol (keep last update per symbol).
    /// </summary>
    private void ProcessMessage(string json)
    {
        try
        {
            // Messages with no data or an empty list are ignored. Parse failures are logged in the
            // catch block and the message is dropped.
            var wsDto = JsonSerializer.Deserialize<BybitPositionWsDto>(json);
            if (wsDto?.Data == null || wsDto.Data.Count == 0)
                return;

            // The reference is copied under the lock and OnNext is called outside it, so
            // subscriber callbacks never run while _lock is held.
            Subject<BybitPositionItemDto>? subject;
            lock (_lock)
            {
                subject = _subject;
            }

            if (subject == null)
                return;

            // Single position: forward directly
            if (wsDto.Data.Count == 1)
            {
                subject.OnNext(wsDto.Data[0]);
                return;
            }

            // Multi-position message: deduplicate by symbol, keep last occurrence
            var latestBySymbol = new Dictionary<string, BybitPositionItemDto>(wsDto.Data.Count);
            foreach (var position in wsDto.Data)
            {
                // Keys are upper-cased. For data [BTCUSDT size 1, ETHUSDT, btcusdt size 2], two
                // items are emitted: the btcusdt size 2 entry and ETHUSDT. Items with a null
                // symbol share the key "".
                var key = position.Symbol?.ToUpperInvariant() ?? "";
                latestBySymbol[key] = position; // Overwrites — keeps last update per symbol
            }

            foreach (var position in latestBySymbol.Values)
            {
                subject.OnNext(position);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse position data");
        }
    }

    private void DecrementSubscriber()
    {
        lock (_lock)
        {
            _subscriberCount--;
            _logger.LogDebug("Position subscriber count: {Count}", _subscriberCount);
            
            // If no more subscribers, unsubscribe from WS and clear subject
            if (_subscriberCount <= 0)
            {
                // The counter is not reset here. A later subscriber increments it again, and
                // because _wsSubscription is now null, EnsureWsSubscribed attaches a new WebSocket
                // subscription.
                Cleanup();
            }
        }
    }

    /// <summary>
    /// Cleanup when no more subscribers.
    /// </summary>
    private void Cleanup()
    {
        // Called with _lock held, from DecrementSubscriber and Dispose. The WebSocket subscription
        // is dropped before the subject completes, and OnCompleted sends completion to every
        // remaining subscriber.
        _wsSubscription?.Dispose();
        _wsSubscription = null;
        _subject?.OnCompleted();
        _subject?.Dispose();
        _subject = null;
    }

    public void Dispose()
    {
        // The unlocked check returns early on repeat calls; the flag itself is set inside the lock
        // together with Cleanup.
        if (_disposed)
            return;

        lock (_lock)
        {
            _disposed = true;
            _logger.LogInformation("Disposing Bybit.Linear PositionStreamService");
            Cleanup();
        }
    }
}

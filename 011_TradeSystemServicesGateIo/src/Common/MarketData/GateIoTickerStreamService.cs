/*
 * Keeps one bulk WebSocket subscription to Gate ticker channels in step with the union of symbols
 * wanted by the registered subscribers. Parsed tickers are republished through a shared
 * observable. SymbolSubscriberTracker calls ApplySymbols with the current union, and under _sync
 * that method creates, updates or disposes the coordinator subscription. Every channel key in the
 * subscription routes to the same OnMessage delegate. OnMessage maps the result of each message,
 * whether an object or an array, into a batch pushed to the subject. Dispose drops the
 * subscription and completes the stream.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.GateIo.Common.Mapping;
using TradeSystem.Services.GateIo.Streams;

namespace TradeSystem.Services.GateIo.Common.MarketData;

/// <summary>
/// WebSocket-стрим тикеров Gate для выбранного рынка.
/// </summary>
public sealed class GateIoTickerStreamService : ITickerStreamService, IDisposable
{
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly object _sync = new();
    private readonly string _prefix;
    private readonly ILogger<GateIoTickerStreamService> _logger;
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// The delegate is created once, so every channel entry shares one delegate instance instead of
    /// getting a new method-group conversion on each apply.
    /// </summary>
    private readonly Action<string> _onMessageDelegate;

    /// <summary>
    /// This set is replaced, not mutated, on each apply. Otherwise it is read only for the logged
    /// count and cleared on Dispose.
    /// </summary>
    private HashSet<string> _appliedSymbols = new(StringComparer.OrdinalIgnoreCase);
    private IBulkSubscription? _bulkSubscription;

    public string ExchangeId => "GateIo";
    public MarketType MarketType { get; }
    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public GateIoTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        ILogger<GateIoTickerStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        // The prefix selects the channel family passed to GateIoStreamKeys.Tickers, and any market
        // other than Spot maps to futures.
        _prefix = marketType == MarketType.Spot ? "spot" : "futures";
        _logger = logger;
        _onMessageDelegate = OnMessage;
        _tracker = new SymbolSubscriberTracker(ApplySymbols);
    }

    /// <summary>
    /// Each caller gets its own handle from the tracker, but every subscriber shares one Stream, so
    /// tickers are not filtered per subscriber.
    /// </summary>
    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    private void ApplySymbols(IReadOnlyCollection<string> union)
    {
        // Symbols are compared case-insensitively, so "btc_usdt" and "BTC_USDT" collapse into one
        // channel key.
        var newSet = new HashSet<string>(union, StringComparer.OrdinalIgnoreCase);
        // The lock serialises ApplySymbols calls with each other and with Dispose, so two calls
        // cannot both see a null subscription and each create one.
        lock (_sync)
        {
            _logger.LogInformation(
                "[Service] [Screener] [GateIo] [{Market}] ApplySymbols: было={Old}, стало={New}",
                MarketType,
                _appliedSymbols.Count,
                newSet.Count);

            // An empty union tears the bulk subscription down completely. The next non-empty union
            // then creates a fresh one through SubscribeMany.
            if (newSet.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                var entries = new Dictionary<string, Action<string>>(newSet.Count);
                foreach (var sym in newSet)
                {
                    entries[GateIoStreamKeys.Tickers(_prefix, sym)] = _onMessageDelegate;
                }

                // The first non-empty set subscribes. Later sets pass the full key map to Update
                // rather than a diff.
                if (_bulkSubscription is null)
                {
                    _bulkSubscription = _coordinator.SubscribeMany(entries);
                }
                else
                {
                    _bulkSubscription.Update(entries);
                }
            }

            _appliedSymbols = newSet;
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Messages without a result property are ignored without logging.
            if (!root.TryGetProperty("result", out var result))
            {
                return;
            }

            // Gate может прислать ticker как объект { contract, ... } или массив из одного объекта.
            if (result.ValueKind == JsonValueKind.Array)
            {
                var batch = new List<TickerData>(result.GetArrayLength());
                foreach (var item in result.EnumerateArray())
                {
                    var td = GateIoTickerMapper.Map(item);
                    if (td is not null)
                    {
                        batch.Add(td);
                    }
                }

                // Batches in which no element mapped are not published, so observers only receive
                // non-empty lists.
                if (batch.Count > 0)
                {
                    _subject.OnNext(batch);
                }

                return;
            }

            var ticker = GateIoTickerMapper.Map(result);
            if (ticker is null)
            {
                return;
            }

            // A single ticker object is published as a one-element array, so observers always
            // receive a list.
            _subject.OnNext(new[] { ticker });
        }
        catch (JsonException ex)
        {
            // Parse errors are logged as warnings and swallowed, and other errors are logged as
            // errors. Neither kind propagates out of the message handler.
            _logger.LogWarning(ex, "[Service] [Screener] [GateIo] [{Market}] Ошибка десериализации ticker", MarketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [GateIo] [{Market}] Ошибка обработки ticker", MarketType);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedSymbols.Clear();
        }

        // OnCompleted runs before Dispose so that observers see completion. Both calls run outside
        // the lock.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}

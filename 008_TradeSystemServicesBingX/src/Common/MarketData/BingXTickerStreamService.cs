/*
 * Publishes live BingX tickers for the symbols that registered subscribers ask for.
 * RegisterSubscriber hands out subscriptions from SymbolSubscriberTracker, which calls
 * ApplySymbols with a symbol collection. ApplySymbols creates, updates or drops one bulk
 * subscription of "{symbol}@ticker" topics on the coordinator. Each incoming message goes to
 * OnMessage, is mapped by BingXTickerMapper without funding, and is pushed to Stream as a one-item
 * list. A lock keeps ApplySymbols and Dispose from running at the same time.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.BingX.Common.Mapping;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.BingX.Common.MarketData;

/// <summary>
/// Потоковые тикеры BingX для spot и perpetual: подписки <c>{sym}@ticker</c>, маппинг, общий <see cref="Stream"/> для подписчиков.
/// Ссылаемся на: <see cref="BingXTickerMapper"/>, <see cref="IExchangeStreamCoordinator"/>, <see cref="TickerData"/>.
/// </summary>
public sealed class BingXTickerStreamService : ITickerStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<BingXTickerStreamService> _logger;
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// One delegate instance, created once, is used for every topic in the bulk map.
    /// </summary>
    private readonly Action<string> _onMessageDelegate;
    /// <summary>
    /// Shared by all observers; it is completed and disposed in Dispose.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly object _sync = new();
    private IBulkSubscription? _bulkSubscription;
    /// <summary>
    /// Read only for the log count and cleared on Dispose; no decision depends on it.
    /// </summary>
    private HashSet<string> _appliedSymbols = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public string ExchangeId => "BingX";

    /// <inheritdoc />
    public MarketType MarketType { get; }

    /// <inheritdoc />
    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    /// <summary>Источник потока и координатор сообщений биржи.</summary>
    public BingXTickerStreamService(IExchangeStreamCoordinator coordinator, MarketType marketType, ILogger<BingXTickerStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _logger = logger;
        // Assigned before the tracker is built, so the delegate exists whenever ApplySymbols runs.
        _onMessageDelegate = OnMessage;
        _tracker = new SymbolSubscriberTracker(ApplySymbols);
    }

    /// <inheritdoc />
    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    private void ApplySymbols(IReadOnlyCollection<string> union)
    {
        // Symbols that differ only in letter case collapse to one topic.
        var set = new HashSet<string>(union, StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            _logger.LogInformation("[Service] [Screener] [BingX] [{Market}] ApplySymbols: было={Old}, стало={New}", MarketType, _appliedSymbols.Count, set.Count);

            // An empty set drops the bulk subscription entirely; a later non-empty set creates a
            // new one.
            if (set.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                var bulk = new Dictionary<string, Action<string>>(set.Count);
                foreach (var symbol in set)
                    bulk[$"{symbol}@ticker"] = _onMessageDelegate;

                // The first non-empty set subscribes. Later sets pass the full new topic map, with
                // keys such as "BTC-USDT@ticker", to Update.
                if (_bulkSubscription is null)
                    _bulkSubscription = _coordinator.SubscribeMany(bulk);
                else
                    _bulkSubscription.Update(bulk);
            }

            _appliedSymbols = set;
        }
    }

    private void OnMessage(string json)
    {
        // Errors are logged and not rethrown, so a bad message does not escape into whatever
        // invokes the delegate.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var t))
                return;
            var map = BingXTickerMapper.Map(t);
            if (map is null) return;
            // Each message produces its own single-item list; nothing is batched across messages.
            _subject.OnNext([map]);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [BingX] [{Market}] Ошибка десериализации ticker", MarketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [BingX] [{Market}] Ошибка обработки ticker", MarketType);
        }
    }

    /// <summary>Освобождает ресурсы.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedSymbols.Clear();
        }
        // The subject is completed only after the subscription has been dropped, and is disposed
        // right after.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}

/*
 * Publishes live ticker batches for a changing set of symbols by filtering the exchange-wide
 * !ticker@arr stream. SymbolSubscriberTracker calls ApplySymbols with the union of all
 * subscribers' symbols. A non-empty union starts the coordinator subscription and a background
 * bookTicker polling loop; an empty union stops both. OnTickerArray reads the current symbol set
 * under _sync, overlays the latest polled bid/ask from _bookTop and pushes each non-empty batch to
 * Stream. Funding fields are always null here, and Dispose stops everything and completes the
 * subject.
 */
using System.Net.Http;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Aster.Common.Dto;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Services.Aster.Common.MarketData;

public sealed class AsterTickerStreamService : ITickerStreamService, IDisposable
{
    private const string TickerArrayStream = "!ticker@arr";
    // Книжный топ (bid/ask) опрашиваем REST-эндпоинтом bookTicker и накладываем на тики !ticker@arr.
    private static readonly TimeSpan BookTopPollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan BookTopErrorBackoff = TimeSpan.FromSeconds(15);

    /// <summary>
    /// OnTickerArray pushes batches through this subject; Dispose completes and disposes it.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    /// <summary>
    /// Guards _symbols, _streamSubscription, _pollCts and _disposed.
    /// </summary>
    private readonly object _sync = new();
    // Последний книжный топ из фонового опроса bookTicker.
    private readonly ConcurrentDictionary<string, (decimal Bid, decimal Ask)> _bookTop =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly HttpClient _httpClient;
    private readonly string _prefix;
    private readonly string _marketLabel;
    private readonly ILogger _logger;
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// The set is replaced as a whole rather than mutated. A reader that took the reference under
    /// the lock can therefore keep iterating it after releasing the lock.
    /// </summary>
    private HashSet<string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private IDisposable? _streamSubscription;
    /// <summary>
    /// This is non-null while a polling loop is running, and cancelling it ends that loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    /// <summary>
    /// Counts non-empty arrays received, including arrays in which no wanted symbol matched.
    /// </summary>
    private long _messagesReceived;
    private long _tickersEmitted;
    /// <summary>
    /// Holds the emitted count at the previous stats log and is used to compute the per-second
    /// rate.
    /// </summary>
    private long _lastLoggedEmitted;
    private DateTime _lastStatsLog = DateTime.UtcNow;

    public string ExchangeId => "Aster";

    public MarketType MarketType { get; }

    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public AsterTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        HttpClient httpClient,
        MarketType marketType,
        ILogger logger)
    {
        _coordinator = coordinator;
        _httpClient = httpClient;
        MarketType = marketType;
        _prefix = AsterPaths.Prefix(marketType);
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
        // The tracker gets ApplySymbols as its callback, so changes to subscribers' symbol sets
        // drive starting and stopping the sources.
        _tracker = new SymbolSubscriberTracker(ApplySymbols);
    }

    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// The whole switch runs under _sync, so concurrent calls cannot start two subscriptions or two
    /// polling loops. Calls after Dispose are ignored.
    /// </summary>
    private void ApplySymbols(IReadOnlyCollection<string> union)
    {
        var want = new HashSet<string>(union, StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            if (_disposed)
                return;

            _logger.LogInformation(
                "[Service] [Screener] [Aster] [{MarketType}] ApplySymbols (union {Subs} subscribers): было={Old}, стало={New}",
                _marketLabel, _tracker.SubscriberCount, _symbols.Count, want.Count);

            _symbols = want;

            // An empty union tears down both sources. _bookTop is not cleared, so its last bid/ask
            // values are used again if symbols return before the next poll.
            if (want.Count == 0)
            {
                _streamSubscription?.Dispose();
                _streamSubscription = null;
                _pollCts?.Cancel();
                _pollCts = null;
                return;
            }

            // Because of ??= and the null check, repeated calls with non-empty sets only swap the
            // filter and leave the running subscription and loop in place.
            _streamSubscription ??= _coordinator.Subscribe(TickerArrayStream, OnTickerArray);
            if (_pollCts == null)
            {
                _pollCts = new CancellationTokenSource();
                var token = _pollCts.Token;
                // The loop captures the token, not the source, so setting _pollCts to null right
                // after Cancel still stops it.
                _ = Task.Run(() => PollBookTopLoop(token));
            }
        }
    }

    private void OnTickerArray(string json)
    {
        try
        {
            var dtos = JsonSerializer.Deserialize<AsterTickerWsDto[]>(json);
            // Null or empty arrays are ignored without counting.
            if (dtos is not { Length: > 0 })
                return;

            Interlocked.Increment(ref _messagesReceived);
            HashSet<string> want;
            lock (_sync)
            {
                want = _symbols;
            }

            // The list is created lazily, so arrays with no wanted symbol emit nothing.
            List<TickerData>? list = null;
            foreach (var dto in dtos)
            {
                if (string.IsNullOrEmpty(dto.Symbol) || !want.Contains(dto.Symbol))
                    continue;

                // Книжный топ из фонового опроса bookTicker (пусто, пока не пришёл первый ответ).
                decimal bid = 0;
                decimal ask = 0;
                if (_bookTop.TryGetValue(dto.Symbol, out var book))
                {
                    bid = book.Bid;
                    ask = book.Ask;
                }

                list ??= [];
                list.Add(new TickerData(
                    dto.Symbol,
                    AsterJson.ParseDecimal(dto.LastPrice),
                    AsterJson.ParseDecimal(dto.PriceChangePercent),
                    dto.TradeCount,
                    AsterJson.ParseDecimal(dto.QuoteVolume),
                    AsterJson.ParseDecimal(dto.HighPrice),
                    AsterJson.ParseDecimal(dto.LowPrice),
                    bid,
                    ask,
                    "USDT",
                    null,
                    null,
                    null));
            }

            if (list == null)
                return;

            Interlocked.Add(ref _tickersEmitted, list.Count);
            LogStatsIfDue();
            // Subscribers run synchronously inside OnNext, before this callback returns.
            _subject.OnNext(list);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [Aster] [{MarketType}] Ошибка десериализации !ticker@arr", _marketLabel);
        }
        catch (Exception ex)
        {
            // Other exceptions, including ones thrown by subscribers inside OnNext, are logged
            // rather than rethrown to the coordinator, and that message is dropped.
            _logger.LogError(ex, "[Service] [Screener] [Aster] [{MarketType}] Ошибка обработки !ticker@arr", _marketLabel);
        }
    }

    /// <summary>Фоновый опрос bookTicker каждые 3 с, пока есть подписчики; пустой ответ или ошибка — повтор через 15 с.</summary>
    private async Task PollBookTopLoop(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var delay = BookTopPollInterval;
            try
            {
                // GetBookTop already catches non-cancellation errors and returns an empty map, so
                // the backoff is most often reached through the Count == 0 branch.
                var fresh = await AsterTickerService.GetBookTop(_httpClient, _prefix, _marketLabel, _logger, cancellationToken).ConfigureAwait(false);
                if (fresh.Count == 0)
                {
                    delay = BookTopErrorBackoff;
                }
                else
                {
                    // Entries are upserted, not replaced wholesale, so symbols missing from one
                    // response keep their older bid/ask.
                    foreach (var (symbol, book) in fresh)
                        _bookTop[symbol] = book;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Breaks only on this loop's own cancellation. An OperationCanceledException from
                // another source falls to the handler below and backs off.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("[Service] [Screener] [Aster] [{MarketType}] Опрос bookTicker не удался ({Error}), повтор через {Seconds} с",
                    _marketLabel, ex.GetType().Name, (int)BookTopErrorBackoff.TotalSeconds);
                delay = BookTopErrorBackoff;
            }

            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop without another request.
                break;
            }
        }
    }

    /// <summary>
    /// Called on the stream path and logs at most once per 10 s. The rate is the change in
    /// _tickersEmitted divided by the elapsed seconds; for example, 5000 more tickers over 10 s
    /// logs 500.
    /// </summary>
    private void LogStatsIfDue()
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastStatsLog).TotalSeconds;
        if (elapsed < 10)
            return;

        var emitted = Interlocked.Read(ref _tickersEmitted);
        var rate = (int)((emitted - _lastLoggedEmitted) / elapsed);
        _lastLoggedEmitted = emitted;
        _lastStatsLog = now;

        int symbolsCount;
        lock (_sync)
        {
            symbolsCount = _symbols.Count;
        }

        _logger.LogInformation(
            "[Stats] [Aster] [{MarketType}] tickers/sec={Rate}, total tickers={Total}, arrays={Arrays}, symbols={Sym}, bookTop={Book}, subscribers={Subs}",
            _marketLabel, rate, emitted, Interlocked.Read(ref _messagesReceived), symbolsCount, _bookTop.Count, _tracker.SubscriberCount);
    }

    /// <summary>
    /// A second call returns at the _disposed check. The subject is completed outside the lock, and
    /// later ApplySymbols calls return early because _disposed is set.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _streamSubscription?.Dispose();
            _streamSubscription = null;
            _pollCts?.Cancel();
            _pollCts = null;
            _symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        _subject.OnCompleted();
        _subject.Dispose();
    }
}

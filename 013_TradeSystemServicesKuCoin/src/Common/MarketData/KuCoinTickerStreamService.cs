/*
 * Turns repeated ITickerService snapshots into a stream of changed tickers for the symbols that
 * subscribers want. SymbolSubscriberTracker hands the union of symbols to ApplySymbols. A
 * non-empty set starts a single background PollLoop, and an empty set cancels it. On each round,
 * the loop reads _symbols under _sync and pushes only tickers whose compared fields differ from
 * the last value it sent. Dispose cancels polling and completes the stream, and any ApplySymbols
 * call after that is ignored.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TradeSystem.Services.KuCoin.Common.MarketData;

/// <summary>
/// Поток тикеров KuCoin: источник — периодический опрос снимка (каждые 3 с; после ошибки — через 10 с)
/// со сравнением с последним отправленным значением. Рынок отделён ключом биржи
/// (<see cref="ExchangeId"/> + <see cref="MarketType"/>).
/// Опрос запускается по первому подписчику и останавливается после ухода последнего.
/// </summary>
public sealed class KuCoinTickerStreamService : ITickerStreamService, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromSeconds(10);
    private readonly ITickerService _tickerService;
    private readonly ILogger<KuCoinTickerStreamService> _logger;
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// Each pushed list holds only the changed tickers, not the full snapshot.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly object _sync = new();

    /// <summary>
    /// Case-insensitive, so "btcusdtm" matches "BTCUSDTM". It is swapped whole, never mutated, so
    /// the loop's reference stays consistent after it leaves the lock.
    /// </summary>
    private HashSet<string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    public string ExchangeId => "KuCoin";

    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public MarketType MarketType { get; }

    public KuCoinTickerStreamService(ITickerService tickerService, ILogger<KuCoinTickerStreamService> logger)
    {
        _tickerService = tickerService;
        MarketType = tickerService.MarketType;
        _logger = logger;

        // The tracker is given ApplySymbols as its callback for changes to the symbol union.
        _tracker = new SymbolSubscriberTracker(ApplySymbols);
    }

    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    private void ApplySymbols(IReadOnlyCollection<string> union)
    {
        CancellationToken token;
        // The copy is built outside the lock, so the caller's collection is not held while locked.
        var symbols = new HashSet<string>(union, StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _logger.LogInformation(
                "[Service] [Screener] [KuCoin] [{Market}] ApplySymbols: было={Old}, стало={New}",
                MarketType, _symbols.Count, symbols.Count);

            _symbols = symbols;

            // An empty union stops polling; nulling _pollCts lets the next non-empty union start a
            // fresh loop.
            if (symbols.Count == 0)
            {
                _pollCts?.Cancel();
                _pollCts = null;
                return;
            }

            // Only one loop runs at a time; the token is captured inside the lock, so the lambda
            // never reads _pollCts later.
            if (_pollCts is null)
            {
                _pollCts = new CancellationTokenSource();
                token = _pollCts.Token;

                _ = Task.Run(() => PollLoop(token));
            }
        }
    }

    private async Task PollLoop(CancellationToken cancellationToken)
    {
        // This map is local to each loop, so after a stop and restart every ticker is sent again
        // as new.
        var last = new Dictionary<string, TickerData>(StringComparer.OrdinalIgnoreCase);

        while (!cancellationToken.IsCancellationRequested)
        {
            var delay = PollInterval;

            try
            {
                var all = await _tickerService.GetTickers(cancellationToken).ConfigureAwait(false);
                HashSet<string> symbols;

                lock (_sync)
                {
                    symbols = _symbols;
                }

                var changed = new List<TickerData>();

                foreach (var t in all)
                {
                    // The symbol filter is reread every round, so newly added symbols appear from
                    // the next poll.
                    if (!symbols.Contains(t.Symbol))
                    {
                        continue;
                    }

                    // Example: if the last price stays 100 and all compared fields match, the
                    // ticker is skipped; a change in the bid alone is enough to send it.
                    if (last.TryGetValue(t.Symbol, out var prev) && SameValues(prev, t))
                    {
                        continue;
                    }

                    last[t.Symbol] = t;
                    changed.Add(t);
                }

                // The second cancellation check keeps a round that finishes after a stop from
                // pushing data.
                if (changed.Count > 0 && !cancellationToken.IsCancellationRequested)
                {
                    _subject.OnNext(changed);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Ends quietly when stopped by ApplySymbols or Dispose.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    "[Service] [Screener] [KuCoin] [{Market}] Опрос тикеров не удался ({Error}), повтор через {Seconds} с",
                    MarketType, ex.GetType().Name, (int)ErrorBackoff.TotalSeconds);

                // Any failure other than this loop's cancellation, a request timeout included,
                // waits 10 s instead of 3 s before the next attempt.
                delay = ErrorBackoff;
            }

            try
            {
                // A cancellation during the wait ends the loop at once, without waiting out the
                // remaining delay of up to 10 s.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Decimal equality compares numeric value, so 1.0 and 1.00 count as the same.
    /// </summary>
    private static bool SameValues(TickerData a, TickerData b) =>
        a.LastPrice == b.LastPrice
        && a.PriceChangePercent == b.PriceChangePercent
        && a.QuoteVolume == b.QuoteVolume
        && a.HighPrice == b.HighPrice
        && a.LowPrice == b.LowPrice
        && a.BidPrice == b.BidPrice
        && a.AskPrice == b.AskPrice
        && a.FundingRate == b.FundingRate
        && a.NextFundingTime == b.NextFundingTime
        && a.FundingIntervalHours == b.FundingIntervalHours;

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock, so a concurrent ApplySymbols returns early and cannot start a
            // new loop.
            _disposed = true;
            _pollCts?.Cancel();
            _pollCts = null;
            _symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Done outside the lock; subscribers receive completion after polling has been cancelled.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}

/*
 * Pushes batches of changed screener tickers for the symbols that subscribers currently watch.
 * SymbolSubscriberTracker reports the combined symbol set to ApplySymbols, which starts the perp
 * stream subscription or the spot poll loop on demand and stops both when the set empties. Each
 * path maps contexts to tickers and compares them with the last published value per symbol in
 * _last. Only tickers that changed are emitted, through EmitBatch. _sync guards the symbol set,
 * the cache and the start/stop state, and Dispose ends everything and completes the stream.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Hyperliquid.Common.Mapping;
using TradeSystem.Services.Hyperliquid.Streams;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

/// <summary>
/// Live tickers for the screener.
///
/// • Perp: a single shared subscription to the `allDexsAssetCtxs` stream —
///   one subscription regardless of how many screeners and how many symbols.
///   Contexts of the main DEX are matched to the catalog by universe index.
/// • Spot: the spot contexts are re-read from the catalog every few seconds
///   and only the symbols somebody is watching are emitted. One poll serves
///   every screener.
/// </summary>
public sealed class HyperliquidTickerStreamService : ITickerStreamService, IDisposable {

    private const string MainDexName = "";

    private static readonly TimeSpan SpotPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The wait after a failed spot poll, three times the normal interval.
    /// </summary>
    private static readonly TimeSpan SpotErrorBackoff = TimeSpan.FromSeconds(15);

    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly HyperliquidCatalog _catalog;
    private readonly string _marketLabel;
    private readonly ILogger _logger;
    private readonly SymbolSubscriberTracker _tracker;
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly object _sync = new();
    /// <summary>
    /// Last published ticker per symbol, matched case-insensitively. It is used to suppress
    /// unchanged values and is cleared when no symbol is watched.
    /// </summary>
    private readonly Dictionary<string, TickerData> _last = new(StringComparer.OrdinalIgnoreCase);

    private IDisposable? _streamSubscription;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// The set is replaced as a whole and never changed in place, so readers can copy the reference
    /// under the lock and iterate it outside.
    /// </summary>
    private HashSet<string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    private long _messagesReceived;
    private long _tickersEmitted;
    private long _lastLoggedEmitted;
    private DateTime _lastStatsLog = DateTime.UtcNow;
    /// <summary>
    /// A counter so the missing-catalog warning is written only once.
    /// </summary>
    private int _catalogMissingLogged;

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType { get; }
    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public HyperliquidTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        HyperliquidCatalog catalog,
        MarketType marketType,
        ILogger logger) {
        this._coordinator = coordinator;
        this._catalog = catalog;
        MarketType = marketType;
        this._marketLabel = HyperliquidCatalog.Label(marketType);
        this._logger = logger;
        // ApplySymbols is handed to the tracker as its callback for the combined symbol set.
        this._tracker = new SymbolSubscriberTracker(this.ApplySymbols);
    }

    public ITickerSymbolSubscription RegisterSubscriber()
        => _tracker.Register();

    private void ApplySymbols(IReadOnlyCollection<string> union) {
        var set = new HashSet<string>(union, StringComparer.OrdinalIgnoreCase);

        lock (_sync) {
            // After Dispose, symbol changes must not restart the stream or the poll loop.
            if (_disposed) {
                return;
            }

            _logger.LogInformation(
                "[Service] [Screener] [Hyperliquid] [{MarketType}] ApplySymbols (union {Subs} subscribers): было={Old}, стало={New}",
                _marketLabel, _tracker.SubscriberCount, _symbols.Count, set.Count);
            _symbols = set;

            // With no watched symbols the feed is stopped and the cache is cleared, so a later
            // restart emits every ticker again.
            if (set.Count == 0) {
                _streamSubscription?.Dispose();
                _streamSubscription = null;
                _pollCts?.Cancel();
                _pollCts = null;
                _last.Clear();
                return;
            }

            if (MarketType == MarketType.Futures) {
                // ??= reuses the existing subscription when the symbol set changes while streaming
                // is already running.
                _streamSubscription ??= _coordinator.Subscribe(
                    HyperliquidStreamKeys.AllDexsAssetCtxs, this.OnAllDexsAssetCtxs);
            } else if (_pollCts == null) {
                _pollCts = new CancellationTokenSource();
                var token = _pollCts.Token;
                // The loop stops only through this token, which is cancelled when the symbols
                // empty or on Dispose.
                Task.Run(() => this.PollSpotLoop(token));
            }
        }
    }

    private void OnAllDexsAssetCtxs(string json) {
        try {
            // Contexts are matched to markets by their position, so nothing can be mapped until
            // the catalog is loaded.
            var snapshot = _catalog.Current(MarketType.Futures);
            if (snapshot == null) {
                if (Interlocked.Increment(ref _catalogMissingLogged) <= 1) {
                    this._logger.LogWarning(
                        "[Service] [Screener] [Hyperliquid] [Perp] allDexsAssetCtxs пришёл до загрузки каталога — пропуск");
                }
                return;
            }

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("ctxs", out var perDex) ||
                perDex.ValueKind != JsonValueKind.Array) {
                return;
            }

            // Counts messages for the stats log, including messages that emit nothing.
            Interlocked.Increment(ref _messagesReceived);

            foreach (var dex in perDex.EnumerateArray()) {
                if (dex.ValueKind != JsonValueKind.Array || dex.GetArrayLength() < 2) {
                    continue;
                }

                var dexName = dex[0].ValueKind == JsonValueKind.String ? dex[0].GetString() : null;
                // Only the main DEX's contexts are used; entries for other DEXes are skipped.
                if (!string.Equals(dexName, MainDexName, StringComparison.Ordinal)) {
                    continue;
                }

                var ctxs = dex[1];
                if (ctxs.ValueKind != JsonValueKind.Array) {
                    // A malformed main-DEX entry ends processing of the whole message.
                    return;
                }

                List<TickerData>? changed = null;
                HashSet<string> symbols;
                lock (_sync) {
                    symbols = _symbols;
                }

                for (var i = 0; i < ctxs.GetArrayLength(); i++) {
                    // Position i in the context array is the market's universe index; positions
                    // with no catalog market are skipped.
                    if (!snapshot.ByUniverseIndex.TryGetValue(i, out var market)) {
                        continue;
                    }
                    if (!symbols.Contains(market.Symbol)) {
                        continue;
                    }

                    var ticker = HyperliquidTickerMapper.Map(market, ctxs[i]);
                    if (ticker == null) {
                        continue;
                    }

                    // The compare-and-store runs under _sync, so it cannot interleave with the
                    // cache clearing in ApplySymbols or Dispose.
                    lock (_sync) {
                        if (_last.TryGetValue(ticker.Symbol, out var prev) &&
                            HyperliquidTickerMapper.SameValues(prev, ticker)) {
                            continue;
                        }
                        _last[ticker.Symbol] = ticker;
                    }

                    changed ??= new List<TickerData>();
                    changed.Add(ticker);
                }

                // At most one batch is sent per message; EmitBatch ignores null or empty lists.
                EmitBatch(changed);
                return;
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex, "[Service] [Screener] [Hyperliquid] [Perp] Ошибка обработки allDexsAssetCtxs");
        }
    }

    private async Task PollSpotLoop(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            var delay = SpotPollInterval;
            try {
                var snapshot = await _catalog
                    .GetAsync(MarketType.Spot, cancellationToken, maxAge: TimeSpan.FromSeconds(SpotPollInterval.TotalSeconds - 1))
                    .ConfigureAwait(false);

                Interlocked.Increment(ref _messagesReceived);

                HashSet<string> symbols;
                lock (_sync) {
                    symbols = _symbols;
                }

                List<TickerData>? changed = null;
                // Spot prices come from the catalog snapshot itself, not from a separate context
                // feed.
                foreach (var market in snapshot.Markets) {
                    if (!symbols.Contains(market.Symbol)) {
                        continue;
                    }

                    var ticker = HyperliquidTickerMapper.Map(market);
                    if (ticker == null) {
                        continue;
                    }

                    lock (_sync) {
                        if (_last.TryGetValue(ticker.Symbol, out var prev) &&
                            HyperliquidTickerMapper.SameValues(prev, ticker)) {
                            continue;
                        }
                        _last[ticker.Symbol] = ticker;
                    }

                    changed ??= new List<TickerData>();
                    changed.Add(ticker);
                }

                // No batch is pushed once cancellation has been requested, for example when the
                // symbols emptied during the fetch.
                if (!cancellationToken.IsCancellationRequested) {
                    EmitBatch(changed);
                }
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (Exception ex) {
                _logger.LogWarning(
                    "[Service] [Screener] [Hyperliquid] [Spot] Опрос контекстов не удался ({Error}), повтор через {Seconds} с",
                    ex.GetType().Name, (int)SpotErrorBackoff.TotalSeconds);
                // A failure other than cancellation only lengthens the next wait; the loop keeps
                // polling.
                delay = SpotErrorBackoff;
            }

            try {
                // Cancelling during the wait also ends the loop without an error.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    private void EmitBatch(List<TickerData>? batch) {
        if (batch is not { Count: > 0 }) {
            return;
        }

        // Counts tickers, not batches, so the logged rate is tickers per second.
        Interlocked.Add(ref _tickersEmitted, batch.Count);
        this.LogStatsIfDue();
        _subject.OnNext(batch);
    }

    private void LogStatsIfDue() {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastStatsLog).TotalSeconds;
        // Stats are written at most every 10 seconds, and the check only runs when a batch is
        // emitted.
        if (elapsed < 10) {
            return;
        }

        var currentEmitted = Interlocked.Read(ref _tickersEmitted);
        // Example: 300 tickers emitted over 10 seconds since the last log gives a rate of 30.
        var rate = (int)((currentEmitted - _lastLoggedEmitted) / elapsed);
        _lastLoggedEmitted = currentEmitted;
        _lastStatsLog = now;

        int symbols;
        lock (_sync) {
            symbols = _symbols.Count;
        }

        _logger.LogInformation(
            "[Stats] [Hyperliquid] [{MarketType}] tickers/sec={Rate}, total tickers={Total}, updates={Updates}, symbols={Sym}, subscribers={Subs}",
            _marketLabel, rate, currentEmitted, Interlocked.Read(ref _messagesReceived), symbols, _tracker.SubscriberCount);
    }

    public void Dispose() {
        lock (_sync) {
            if (_disposed) {
                return;
            }
            _disposed = true;

            // This is the same teardown as for an empty symbol set, but _disposed blocks any later
            // restart.
            _streamSubscription?.Dispose();
            _streamSubscription = null;
            _pollCts?.Cancel();
            _pollCts = null;

            _symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _last.Clear();
        }

        // The subject is completed and disposed after the lock is released, and only once, because
        // a second Dispose returns early at the _disposed check.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}

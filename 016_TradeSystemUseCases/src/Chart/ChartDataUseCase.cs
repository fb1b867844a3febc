/*
 * Supplies chart candles for an instrument. LoadHistory fetches one page from the exchange's REST
 * service, trying up to three times. SubscribeRealtime returns a lazy observable that builds its
 * own KlineAggregationAndThrottle for each subscriber from the exchange's kline and trade streams.
 * The aggregator first emits REST history, then folds kline updates and trades into a current
 * bucket under a lock. Closed candles are emitted at once, and forming candles are sampled every
 * 100 ms. If a service is missing, the realtime path forwards the raw kline stream instead, or
 * completes at once when there is no stream service.
 */
namespace TradeSystem.UseCases.Chart;

using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

/// <summary>
/// チャートデータユースケース。
/// <para>
/// 過去ロード: REST API でページネーション取得 + リトライ（0.5s/2s/5s、最大3回）。
/// リアルタイム配信: WS Trade を集約 → 5秒足・Base足へ配信。
///   UIスロットリング（≤100ms間引き）でチャートを更新する。
/// </para>
/// IMarketDataStreamService を通じて WS Trade の Rx.NET Observable を受け取り、
/// IKlineRestService を通じて REST API でヒストリカルデータを取得する。
/// </summary>
public sealed class ChartDataUseCase
{
    private readonly IKlineRestServiceFactory _klineRestFactory;
    private readonly IMarketDataStreamServiceFactory _streamFactory;
    private readonly ILogger<ChartDataUseCase> _logger;

    public ChartDataUseCase(
        IKlineRestServiceFactory klineRestFactory,
        IMarketDataStreamServiceFactory streamFactory,
        ILogger<ChartDataUseCase> logger)
    {
        _klineRestFactory = klineRestFactory;
        _streamFactory = streamFactory;
        _logger = logger;
    }

    /// <summary>
    /// 過去ロスロード (REST)。
    /// ページネーション対応。リトライ（0.5s/2s/5s、最大3回）付き。
    /// </summary>
    public async Task<Candle[]> LoadHistory(
        Instrument instrument,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Start: {Symbol} {TimeFrame} limit={Limit}",
            instrument.DisplayName, timeFrame, limit);

        // A missing REST service for the exchange/market pair returns an empty array rather than
        // throwing.
        var restService = _klineRestFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (restService == null)
        {
            _logger.LogWarning("RESTサービス未登録: {ExchangeId}/{MarketType}",
                instrument.ExchangeId, instrument.MarketType);
            return System.Array.Empty<Candle>();
        }

        // backoffMs[attempt - 1] picks the wait: attempt 1 fails → 500 ms, attempt 2 fails → 2000
        // ms, and a failed attempt 3 leaves the loop with no wait.
        int[] backoffMs = { 500, 2000, 5000 };
        Exception? lastException = null;

        // Three attempts in total, counting the first call.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var candles = await restService.GetKlines(
                    instrument.Symbol, timeFrame, startTime, endTime, limit, cancellationToken);

                _logger.LogInformation("Success: {Count}件 {Symbol} {TimeFrame} attempt={Attempt}",
                    candles.Length, instrument.DisplayName, timeFrame, attempt);
                return candles;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the token, or any OperationCanceledException thrown by the
                // service, stops retrying and returns an empty array.
                _logger.LogDebug("Cancel: {Symbol}", instrument.DisplayName);
                return System.Array.Empty<Candle>();
            }
            catch (Exception ex)
            {
                lastException = ex;
                if (attempt < 3)
                {
                    _logger.LogWarning(
                        "Retry: {Symbol} {TimeFrame} attempt={Attempt}/3 delay={Delay}ms Error={Error}",
                        instrument.DisplayName, timeFrame, attempt, backoffMs[attempt - 1], ex.Message);

                    try
                    {
                        // Cancellation during the backoff wait also returns an empty array instead
                        // of throwing.
                        await Task.Delay(backoffMs[attempt - 1], cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return System.Array.Empty<Candle>();
                    }
                }
            }
        }

        // Reached only after all three attempts threw. The last exception is logged and the caller
        // gets an empty array.
        _logger.LogError(
            lastException,
            "NG: {Symbol} {TimeFrame} 最大再試行回数超過",
            instrument.DisplayName, timeFrame);
        return System.Array.Empty<Candle>();
    }

    /// <summary>
    /// リアルタイムローソク足配信。
    /// Subscribe 時にストリームを開始し、Dispose 時に停止する。
    /// </summary>
    public IObservable<Candle> SubscribeRealtime(
        Instrument instrument,
        ChartTimeFrame timeFrame)
    {
        // Observable.Create makes the work lazy and per subscriber. Each Subscribe looks up the
        // services, opens streams and starts a new aggregator, so subscribers share no bucket
        // state.
        return Observable.Create<Candle>(observer =>
        {
            _logger.LogInformation("Subscribe開始: {Symbol} {TimeFrame}",
                instrument.DisplayName, timeFrame);

            var streamService = _streamFactory.GetService(
                instrument.ExchangeId, instrument.MarketType);

            var restService = _klineRestFactory.GetService(
                instrument.ExchangeId, instrument.MarketType);

            // Aggregation needs both services because the aggregator seeds itself from REST. If
            // either is missing, the kline-only path is used.
            if (streamService == null || restService == null)
            {
                _logger.LogWarning("サービス未登録: {ExchangeId}/{MarketType}",
                    instrument.ExchangeId, instrument.MarketType);
                return SubscribeKlineOnly(instrument, timeFrame, observer);
            }

            var klineStream = streamService.SubscribeKlines(instrument.Symbol, timeFrame);
            var tradeStream = streamService.SubscribeTrades(instrument.Symbol);

            var aggregation = new KlineAggregationAndThrottle(
                instrument, timeFrame, klineStream, tradeStream, restService, _logger);

            // The observer is attached before StartAsync so that the REST history pushed through
            // the raw subject reaches it. A Subject does not replay earlier values.
            var subscription = aggregation.Stream.Subscribe(observer);

            var cts = new CancellationTokenSource();
            // Not awaited: the REST fetch and stream hookup run in the background, and Subscribe
            // returns at once.
            aggregation.StartAsync(cts.Token);

            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                _logger.LogInformation("Subscribe終了: {Symbol} {TimeFrame}",
                    instrument.DisplayName, timeFrame);
                // Cancelling first lets a StartAsync that is still running see the token and skip
                // opening the stream subscriptions. Then the observer is detached and the
                // aggregator disposed.
                cts.Cancel();
                subscription.Dispose();
                aggregation.Dispose();
                cts.Dispose();
            });
        });
    }

    private IDisposable SubscribeKlineOnly(
        Instrument instrument,
        ChartTimeFrame timeFrame,
        IObserver<Candle> observer)
    {
        var streamService = _streamFactory.GetService(
            instrument.ExchangeId, instrument.MarketType);

        if (streamService == null)
        {
            _logger.LogWarning(
                "購読サービス未登録: {ExchangeId}/{MarketType}",
                instrument.ExchangeId, instrument.MarketType);
            // With no stream service at all, the observer is completed immediately and nothing is
            // subscribed.
            observer.OnCompleted();
            return System.Reactive.Disposables.Disposable.Empty;
        }

        // Kline-stream candles go straight to the observer, with no bucketing and no throttling.
        var stream = streamService.SubscribeKlines(instrument.Symbol, timeFrame);
        var subscription = stream.Subscribe(observer);

        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            _logger.LogInformation(
                "Subscribe終了: {Symbol} {TimeFrame}",
                instrument.DisplayName, timeFrame);
            subscription.Dispose();
        });
    }
}

/// <summary>
/// WS Trade集約 → REST補完 → UIスロットリング 統合ストリーム。
/// </summary>
internal sealed class KlineAggregationAndThrottle : IDisposable
{
    /// <summary>
    /// Sampling period for forming candles: at most one trade-built update per 100 ms window
    /// reaches subscribers.
    /// </summary>
    private const int ThrottleMs = 100;

    private readonly Instrument _instrument;
    private readonly ChartTimeFrame _timeFrame;
    /// <summary>
    /// Bucket width in seconds, taken from the timeframe and used to round trade times down to a
    /// bucket start.
    /// </summary>
    private readonly long _bucketSeconds;
    private readonly IObservable<Candle> _klineStream;
    private readonly IObservable<Trade> _tradeStream;
    private readonly IKlineRestService _restService;
    private readonly ILogger _logger;

    /// <summary>
    /// Unthrottled path for history, closed candles and candles from the kline stream.
    /// </summary>
    private readonly Subject<Candle> _rawSubject = new();
    /// <summary>
    /// Carries forming candles built from trades. Only its sampled output reaches Stream.
    /// </summary>
    private readonly Subject<Candle> _throttledSubject = new();
    private readonly object _lock = new();

    /// <summary>
    /// Forming candle shared by the kline and trade handlers. In this class it is only read or
    /// replaced under _lock.
    /// </summary>
    private CurrentBucketState? _currentBucket;
    private IDisposable? _klineSubscription;
    private IDisposable? _tradeSubscription;
    private bool _disposed;

    public KlineAggregationAndThrottle(
        Instrument instrument,
        ChartTimeFrame timeFrame,
        IObservable<Candle> klineStream,
        IObservable<Trade> tradeStream,
        IKlineRestService restService,
        ILogger logger)
    {
        _instrument = instrument;
        _timeFrame = timeFrame;
        _bucketSeconds = timeFrame.ToSeconds();
        _klineStream = klineStream;
        _tradeStream = tradeStream;
        _restService = restService;
        _logger = logger;

        // Sample emits the latest candle in each 100 ms window on the default scheduler. Where
        // drops a sampled candle whose period is no longer the current bucket, so an old forming
        // candle does not arrive after the closed candle for the same period.
        var throttled = _throttledSubject
            .Sample(TimeSpan.FromMilliseconds(ThrottleMs), DefaultScheduler.Instance)
            .Where(c =>
            {
                lock (_lock)
                {
                    return _currentBucket != null && c.OpenTime == _currentBucket.OpenTime;
                }
            });

        // Subscribers get raw and sampled candles mixed. Raw ones arrive on the producing thread,
        // and sampled ones arrive on the scheduler.
        Stream = Observable.Merge(_rawSubject, throttled);
    }

    public IObservable<Candle> Stream { get; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Seeds the chart with the latest 500 candles, with no time range.
            var candles = await _restService.GetKlines(
                _instrument.Symbol, _timeFrame, null, null, 500, cancellationToken);

            if (candles.Length > 0)
            {
                foreach (var c in candles)
                    _rawSubject.OnNext(c);

                // 最新の未確定ローソク足をバケット集約用に設定
                var last = candles[candles.Length - 1];
                // The last REST candle becomes the current bucket. Trades in the same period
                // extend it, and a later period closes it.
                lock (_lock)
                {
                    _currentBucket = new CurrentBucketState(
                        last.OpenTime, last.Open, last.High, last.Low, last.Close, last.Volume);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed first fetch is logged and startup continues, so live updates still flow.
            // The first trade then creates the bucket.
            _logger.LogError(ex, "初期Kline取得失敗: {Symbol} {TimeFrame}",
                _instrument.DisplayName, _timeFrame);
        }

        lock (_lock)
        {
            // Checked under the same lock that Dispose uses to set _disposed, so the streams are
            // not subscribed once Dispose has begun.
            if (_disposed || cancellationToken.IsCancellationRequested) return;

            _klineSubscription = _klineStream.Subscribe(
                candle => ProcessKlineUpdate(candle),
                error => _logger.LogError(error, "Kline受信エラー"));

            _tradeSubscription = _tradeStream.Subscribe(
                trade => ProcessTradeUpdate(trade),
                error => _logger.LogError(error, "Trade受信エラー"));
        }
    }

    private void ProcessKlineUpdate(Candle candle)
    {
        lock (_lock)
        {
            // A kline with a later open time closes the current bucket. That bucket is emitted
            // from local state with isClosed true before the incoming candle replaces it.
            if (_currentBucket != null && candle.OpenTime > _currentBucket.OpenTime)
            {
                // 前バケット確定
                var confirmed = _currentBucket.ToCandle(isClosed: true);
                _rawSubject.OnNext(confirmed);
            }
            // Any kline, even one for the same or an earlier period, replaces the bucket entirely.
            _currentBucket = CurrentBucketState.FromCandle(candle);
        }
        // Emitted outside the lock and without throttling.
        _rawSubject.OnNext(candle);
    }

    private void ProcessTradeUpdate(Trade trade)
    {
        var tradeTime = trade.TradeTime.ToUnixTimeSeconds();
        // Rounds down to the bucket start. With a 300 s bucket, a trade at 1,000,123 s gives
        // 1,000,123 / 300 = 3,333, and 3,333 × 300 = 999,900.
        var bucketStart = (tradeTime / _bucketSeconds) * _bucketSeconds;

        // Candles are built inside the lock and published after it, so OnNext runs outside _lock.
        Candle? confirmedCandle = null;
        Candle? updatedCandle = null;

        lock (_lock)
        {
            // No seed exists yet, so the first trade opens a bucket with open, high, low and close
            // all set to its price.
            if (_currentBucket == null)
            {
                _currentBucket = CurrentBucketState.FromTrade(bucketStart, trade);
                updatedCandle = _currentBucket.ToCandle(isClosed: false);
            }
            else if (bucketStart > _currentBucket.OpenTime)
            {
                // 前バケット確定
                confirmedCandle = _currentBucket.ToCandle(isClosed: true);
                // The closed candle goes out unthrottled, and the new bucket starts from this
                // trade's price and quantity.
                _currentBucket = CurrentBucketState.FromTrade(bucketStart, trade);
                updatedCandle = _currentBucket.ToCandle(isClosed: false);
            }
            else if (bucketStart < _currentBucket.OpenTime)
            {
                // Trades older than the current bucket are dropped, since their period has already
                // been closed.
                return;
            }
            else
            {
                // Same period: widens high and low, moves close and adds the volume.
                _currentBucket.Update(trade);
                updatedCandle = _currentBucket.ToCandle(isClosed: false);
            }
        }

        if (confirmedCandle != null)
            _rawSubject.OnNext(confirmedCandle);
        if (updatedCandle != null)
            _throttledSubject.OnNext(updatedCandle);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // A second or later Dispose returns here.
            if (_disposed) return;
            _disposed = true;
        }
        _klineSubscription?.Dispose();
        _tradeSubscription?.Dispose();
        // Completing both subjects completes the merged Stream for its subscribers.
        _rawSubject.OnCompleted();
        _throttledSubject.OnCompleted();
        _rawSubject.Dispose();
        _throttledSubject.Dispose();
    }

    /// <summary>
    /// Mutable forming candle. Its owner touches it only while holding _lock.
    /// </summary>
    private sealed class CurrentBucketState
    {
        public long OpenTime;
        public decimal Open;
        public decimal High;
        public decimal Low;
        public decimal Close;
        public decimal Volume;

        public CurrentBucketState(long openTime, decimal open, decimal high, decimal low, decimal close, decimal volume)
        {
            OpenTime = openTime;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }

        public static CurrentBucketState FromCandle(Candle c) =>
            new(c.OpenTime, c.Open, c.High, c.Low, c.Close, c.Volume);

        /// <summary>
        /// A bucket started by a trade uses the rounded bucket start, not the trade time, as
        /// OpenTime. The trade's price fills all four prices and its quantity becomes the volume.
        /// </summary>
        public static CurrentBucketState FromTrade(long openTime, Trade t)
        {
            var price = t.Price.Value;
            var qty = t.Quantity.Value;
            return new CurrentBucketState(openTime, price, price, price, price, qty);
        }

        /// <summary>
        /// Open keeps the bucket's first value; only high, low, close and volume change.
        /// </summary>
        public void Update(Trade t)
        {
            var price = t.Price.Value;
            if (price > High) High = price;
            if (price < Low) Low = price;
            Close = price;
            Volume += t.Quantity.Value;
        }

        public Candle ToCandle(bool isClosed) =>
            new(OpenTime, Open, High, Low, Close, Volume, isClosed);
    }
}

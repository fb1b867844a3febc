using Microsoft.Extensions.Logging;
using System.Reactive.Concurrency;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Clusters;

/// <summary>
/// 클러스터 오버레이용 K선 히스토리 공급자.
/// <list type="number">
///   <item>시작 시 <see cref="IKlineRestService"/>로 최근 N개를 가져오고,</item>
///   <item>실시간 봉은 <see cref="IMarketDataStreamService.SubscribeKlines"/>로 받아 <c>OpenTime</c> 키로
///         캐시를 교체한다.</item>
/// </list>
/// <para><b>스레딩.</b> 캐시 접근은 <c>_gate</c>로 보호한다.</para>
/// </summary>
public sealed class ClusterKlineEnvelopeFeed : IDisposable
{
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly Dictionary<long, Candle> _klines = new();
    private IDisposable? _subscription;
    private volatile bool _disposed;
    private Instrument? _instrument;
    private ChartTimeFrame _timeFrame;
    private IKlineRestService? _rest;
    private int _historyLimit;

    public ClusterKlineEnvelopeFeed(ILogger logger) => _logger = logger;

    /// <summary>
    /// 차트 분봉 수 → <see cref="ChartTimeFrame"/>. 지원하지 않는 값은 <c>null</c>.
    /// </summary>
    public static ChartTimeFrame? MapTimeFrame(int intervalMinutes) => intervalMinutes switch
    {
        1 => ChartTimeFrame.OneMinute,
        3 => ChartTimeFrame.ThreeMinutes,
        5 => ChartTimeFrame.FiveMinutes,
        15 => ChartTimeFrame.FifteenMinutes,
        30 => ChartTimeFrame.ThirtyMinutes,
        60 => ChartTimeFrame.OneHour,
        1440 => ChartTimeFrame.OneDay,
        _ => null
    };

    /// <summary>
    /// 히스토리를 가져온 뒤(<paramref name="historyLimit"/>개) 라이브 스트림을 구독한다.
    /// 히스토리 실패는 경고만 남기고 계속한다 — 이후 실시간 봉이 캐시를 채운다.
    /// </summary>
    public async Task Start(Instrument instrument, ChartTimeFrame timeFrame, IKlineRestService rest,
        IMarketDataStreamService stream, int historyLimit, CancellationToken ct)
    {
        _instrument = instrument;
        _timeFrame = timeFrame;
        _rest = rest;
        _historyLimit = historyLimit;

        await FetchHistory(ct).ConfigureAwait(false);

        // Dispose during the history await runs before _subscription exists, so this check keeps
        // Start from subscribing after disposal and refilling the cleared cache.
        if (_disposed || ct.IsCancellationRequested) return;

        _subscription = stream.SubscribeKlines(instrument.Symbol, timeFrame)
            .Subscribe(OnKline);
    }

    /// <summary>
    /// 히스토리를 다시 가져온다(같은 OpenTime 은 최신 값으로 교체). 실패해도 캐시는 유지된다.
    /// </summary>
    public Task RefreshHistory(CancellationToken ct) => FetchHistory(ct);

    private async Task FetchHistory(CancellationToken ct)
    {
        if (_rest is null || _instrument is null) return;
        try
        {
            // Fields are copied before the await so the request and the log use one consistent set
            // even if Start runs again concurrently.
            var instrument = _instrument.Value;
            var timeFrame = _timeFrame;
            var rest = _rest;
            var historyLimit = _historyLimit;
            // 공유 REST 요청경로 — 중심 throttle 경유.
            var candles = await RestThrottle.Shared.Run(() =>
                rest.GetKlines(instrument.Symbol, timeFrame, null, null, historyLimit, ct))
                .ConfigureAwait(false);
            lock (_gate)
            {
                // History is written over existing entries by OpenTime, so a refresh can replace a
                // live candle that arrived during the request with the older value from the web
                // response.
                foreach (var c in candles) _klines[c.OpenTime] = c;
            }
            _logger.LogInformation("클러스터 엔벨로프 피드 {Symbol} {Tf} 부트스트랩 {Count}개",
                instrument.Symbol.Value, timeFrame, candles.Length);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "클러스터 엔벨로프 피드 {Symbol} 히스토리 실패",
                _instrument?.Symbol.Value);
        }
    }

    private void OnKline(Candle c)
    {
        // 라이브 봉은 같은 OpenTime을 교체한다(거래소가 형성 중 봉의 OHLC 전체를 갱신).
        lock (_gate)
        {
            _klines[c.OpenTime] = c;
        }
    }

    /// <summary>
    /// 해당 인터벌 시작의 캔들(캐시 미스 시 <c>null</c>).
    /// </summary>
    public Candle? GetKline(DateTimeOffset intervalStart)
    {
        // Cache keys are whatever OpenTime the candles carry; a lookup only hits when OpenTime is
        // in Unix seconds and the argument is the exact interval start, since a time inside the
        // interval misses.
        var key = intervalStart.ToUnixTimeSeconds();
        lock (_gate)
        {
            return _klines.TryGetValue(key, out var candle) ? candle : null;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _subscription?.Dispose();
        _subscription = null;
        // Clearing makes later lookups miss; a callback already past its lock can still add one
        // candle afterwards.
        lock (_gate) _klines.Clear();
    }
}

/*
 * Fetches historical candles and recent trades from KuCoin's REST API for one market type, spot or
 * futures, chosen at construction. GetKlines turns optional millisecond bounds into a second-based
 * window with BuildWindow. It then walks that window backwards in pages, and LoadPage merges each
 * page into a dictionary keyed by open time. The merged candles are filtered, sorted and trimmed
 * to the limit. Every kline request waits on the shared throttle first. Failures are logged and
 * come back as empty results instead of exceptions.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.KuCoin.Common.Mapping;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.KuCoin.Common.MarketData;

public sealed class KuCoinKlineRestService : IKlineRestService, IRecentTradesRestService
{
    /// <summary>
    /// Per-call candle cap for spot; spot also uses it as the page size, so a clamped spot call
    /// covers its whole window in one page.
    /// </summary>
    private const int SpotMaxLimit = 1500;
    /// <summary>
    /// Futures windows are cut into pages of 200 frames, and a futures call is capped at 1000
    /// candles, so it spans up to five pages.
    /// </summary>
    private const int FuturesPageSize = 200;
    private const int FuturesMaxLimit = 1000;
    /// <summary>
    /// Floor, in Unix seconds, for any window start; BuildWindow raises earlier starts to it.
    /// </summary>
    private const long MinStartSeconds = 1_000_000_000L;

    private readonly HttpClient _httpClient;
    private readonly bool _isSpot;
    private readonly string _tradeType;
    private readonly KuCoinRestThrottle _throttle;
    private readonly ILogger _logger;

    public string ExchangeId => "KuCoin";
    public MarketType MarketType { get; }

    public KuCoinKlineRestService(
        HttpClient httpClient,
        MarketType marketType,
        KuCoinRestThrottle throttle,
        ILogger logger)
    {
        _throttle = throttle;
        _httpClient = httpClient;
        MarketType = marketType;
        _isSpot = marketType == MarketType.Spot;
        // Same tradeType query value feeds both the kline and the recent-trades URLs.
        _tradeType = _isSpot ? "SPOT" : "FUTURES";
        _logger = logger;
    }

    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // Clamps the request to 1..cap, e.g. limit 5000 on futures gives 1000, and limit 0 or
        // negative gives 1.
        var actualLimit = Math.Max(1, Math.Min(limit, _isSpot ? SpotMaxLimit : FuturesMaxLimit));
        var pageSize = _isSpot ? SpotMaxLimit : FuturesPageSize;
        var interval = timeFrame.ToKuCoinInterval();
        var frameSeconds = timeFrame.ToSeconds();
        // Inputs are Unix milliseconds, but the window and all page bounds are in seconds.
        var (fromSec, toSec) = BuildWindow(startTime, endTime, frameSeconds, actualLimit);

        _logger.LogInformation(
            "[Service] [KuCoin] [{MarketType}] Loading klines {Symbol} {Interval} from={From} to={To} limit={Limit}",
            MarketType, symbol.Value, interval, fromSec, toSec, actualLimit);

        try
        {
            // Keyed by open time, so a candle returned by two adjacent pages replaces itself
            // instead of being counted twice.
            var candles = new Dictionary<long, Candle>(capacity: actualLimit);

            // Идём со страницы last -> first назад во времени, пока не наберём запрошенное число свечей или не упрёмся в from.
            for (var pageEnd = toSec; pageEnd > fromSec && candles.Count < actualLimit; pageEnd = Math.Max(fromSec, pageEnd - frameSeconds * pageSize))
            {
                // With 1h frames on futures a page spans 3600 * 200 = 720000 seconds, cut short at
                // fromSec on the last page.
                var pageStart = Math.Max(fromSec, pageEnd - frameSeconds * pageSize);
                var url = $"/api/ua/v2/market/kline?tradeType={_tradeType}&symbol={symbol.Value}&interval={interval}&startAt={pageStart}&endAt={pageEnd}";
                // A page with no mapped candles, an HTTP error or an unexpected payload stops
                // paging, keeping whatever earlier pages gave.
                if (await LoadPage(url, candles, cancellationToken) == 0)
                {
                    break;
                }
            }

            // OpenTime is in seconds, so it is scaled to milliseconds before comparing with
            // endTime; with no endTime nothing is dropped.
            var ordered = candles.Values
                .Where(c => !endTime.HasValue || c.OpenTime * 1000 <= endTime.Value)
                .OrderBy(c => c.OpenTime)
                .ToArray();
            // Если свечей оказалось больше лимита (последняя страница может перекрыть его) — оставляем только самые новые.
            if (ordered.Length > actualLimit)
            {
                ordered = ordered[^actualLimit..];
            }

            _logger.LogInformation("[Service] [KuCoin] [{MarketType}] Loaded {Count} klines", MarketType, ordered.Length);
            return ordered;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [KuCoin] [{MarketType}] Failed to load klines", MarketType);
            // Any exception, cancellation included, is logged and turned into an empty array.
            return [];
        }
    }

    /// <summary>
    /// Loads one URL into the shared dictionary and returns how many candles it mapped, or 0 on a
    /// non-success status or a payload without a data list.
    /// </summary>
    private async Task<int> LoadPage(string url, Dictionary<long, Candle> candles, CancellationToken cancellationToken)
    {
        await _throttle.WaitAsync(cancellationToken);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // Only the first 200 characters of the body are logged.
            _logger.LogWarning("[Service] [KuCoin] [{MarketType}] Kline API error {Status}: {Body}", MarketType, (int)response.StatusCode, body.Length > 200 ? body[..200] : body);
            return 0;
        }

        using var doc = JsonDocument.Parse(body);
        if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error) || !KuCoinJson.TryGetList(data, out var list))
        {
            _logger.LogWarning("[Service] [KuCoin] [{MarketType}] Kline API unexpected response ({Error}): {Body}", MarketType, error, body.Length > 200 ? body[..200] : body);
            return 0;
        }

        var added = 0;
        foreach (var element in list.EnumerateArray())
        {
            var candle = KuCoinKlineMapper.MapRest(element, out _);
            if (candle is not null)
            {
                // Later pages overwrite earlier entries with the same open time.
                candles[candle.OpenTime] = candle;
                added++;
            }
        }

        // The count includes overwritten entries, so it can exceed the number of new keys.
        return added;
    }

    /// <summary>
    /// Example with 60-second frames and limit 500, so a 30000-second window. No bounds gives
    /// [now-30000, now]. A start only gives [start, min(now, start+30000)]. An end only gives
    /// [end-30000, end]. Both bounds keep the end and pull the start up to end-30000 if the span is
    /// wider.
    /// </summary>
    private static (long Start, long End) BuildWindow(
        long? startTimeMs,
        long? endTimeMs,
        long frameSeconds,
        int limit)
    {
        var windowSeconds = frameSeconds * limit;
        var nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var toSeconds = endTimeMs.HasValue ? endTimeMs.Value / 1000 : nowSeconds;
        var fromSeconds = startTimeMs.HasValue ? startTimeMs.Value / 1000 : toSeconds - windowSeconds;

        if (!endTimeMs.HasValue)
        {
            // Without an explicit end, the window runs forward from the start but never past the
            // current time.
            toSeconds = Math.Min(nowSeconds, fromSeconds + windowSeconds);
        }

        // Applies when both bounds are given and span more than limit frames; the newest part is
        // kept.
        if (toSeconds - fromSeconds > windowSeconds)
        {
            fromSeconds = toSeconds - windowSeconds;
        }

        // The start is floored at MinStartSeconds while the end is left as is, so the result can
        // be an empty or inverted window that the page loop skips.
        return (Math.Max(fromSeconds, MinStartSeconds), toSeconds);
    }

    public async Task<IReadOnlyList<Trade>> GetRecentTrades(Symbol symbol, int limit, CancellationToken cancellationToken = default)
    {
        // This request does not go through the throttle.
        var url = "/api/ua/v2/market/trade?tradeType=" + _tradeType + "&symbol=" + symbol.Value;
        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws here and lands in the catch below, giving an empty list.
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error) || !KuCoinJson.TryGetList(data, out var list))
            {
                _logger.LogWarning("[Service] [KuCoin] [{MarketType}] Recent trades unexpected response ({Error})", MarketType, error);
                return [];
            }

            return KuCoinTradeMapper.MapRest(list, symbol.Value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [KuCoin] [{MarketType}] Failed to load recent trades: {Error}", MarketType, ex.Message);
            return [];
        }
    }
}

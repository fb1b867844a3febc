/*
 * Serves candle history and recent trades for one market type through the Hyperliquid Info
 * endpoint. Both calls resolve the symbol to its market entry through the catalog, build the JSON
 * request body by hand, post it through the shared Info client with a weight and a priority, and
 * parse the reply with the candle or trade mapper. Results are sorted by time and trimmed so the
 * newest entries remain. Candle errors are logged and rethrown, trade errors become an empty list,
 * and cancellation propagates from both.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.Hyperliquid.Common.Mapping;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

/// <summary>
/// REST-история свечей Hyperliquid (Info-эндпоинт <c>candleSnapshot</c>) и последние сделки
/// (<c>recentTrades</c>). Per-market (spot/futures).
/// HL-символ (монета) резолвится пер-market через <see cref="HyperliquidCatalog"/>.
/// </summary>
public sealed class HyperliquidKlineRestService : IKlineRestService, IRecentTradesRestService
{
    // Порог limit, до которого запрос свечей идёт с высоким приоритетом.
    private const int OverlaySnapshotLimit = 2;

    private readonly HyperliquidInfoClient _client;
    private readonly HyperliquidCatalog _catalog;
    /// <summary>
    /// Optional; when it is absent, NowMs falls back to the local UTC clock.
    /// </summary>
    private readonly IServerTimeSynchronizer? _timeSynchronizer;
    private readonly string _marketLabel;
    private readonly ILogger _logger;

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType { get; }

    public HyperliquidKlineRestService(
        HyperliquidInfoClient client,
        HyperliquidCatalog catalog,
        MarketType marketType,
        ILogger logger,
        IServerTimeSynchronizer? timeSynchronizer = null)
    {
        _client = client;
        _catalog = catalog;
        MarketType = marketType;
        _marketLabel = HyperliquidCatalog.Label(marketType);
        _logger = logger;
        _timeSynchronizer = timeSynchronizer;
    }

    public async Task<Candle[]> GetKlines(
        Symbol symbol,
        ChartTimeFrame timeFrame,
        long? startTime = null,
        long? endTime = null,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        var interval = timeFrame.ToHyperliquidInterval();
        // A timeframe with no Hyperliquid interval gives an empty result, not an error.
        if (interval is null)
            return [];

        // Пер-market резолв HL-символ→coin: на споте и на перпе монета одного символа может различаться.
        var market = await _catalog.ResolveAsync(symbol, MarketType, cancellationToken).ConfigureAwait(false);
        if (market is null)
        {
            _logger.LogWarning(
                "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Klines: символ не найден в каталоге",
                _marketLabel, symbol.Value);
            return [];
        }

        // limit is clamped to 1..5000, so 0 or a negative value still asks for one candle and
        // 10000 becomes 5000.
        var safeLimit = Math.Clamp(limit, 1, 5000);
        var nowMs = NowMs();
        // candleSnapshot не принимает limit: явное окно строится из timeFrame и limit.
        var periodMs = timeFrame.ToSeconds() * 1000L;
        var effectiveEndTime = endTime ?? nowMs;
        // Example: a 1h timeframe gives periodMs = 3,600,000; with no start or end and limit 500,
        // the window ends now and starts 1,800,000,000 ms (500 hours) earlier.
        var effectiveStartTime = startTime ?? effectiveEndTime - (periodMs * safeLimit);
        // With only a start time, the window runs forward by limit periods and is capped at the
        // current time.
        if (startTime.HasValue && !endTime.HasValue)
            effectiveEndTime = Math.Min(nowMs, effectiveStartTime + (periodMs * safeLimit));

        // The coin goes through JsonSerializer so it is quoted and escaped; the interval and
        // timestamps are inserted raw.
        var request =
            $"{{\"type\":\"candleSnapshot\",\"req\":{{\"coin\":{JsonSerializer.Serialize(market.Coin)},\"interval\":\"{interval}\",\"startTime\":{effectiveStartTime},\"endTime\":{effectiveEndTime}}}}}";

        try
        {
            // Integer division: limit 500 gives a weight of 20 + 8 = 28, and limit 5000 gives 20 +
            // 83 = 103.
            var timeoutSeconds = 20 + (safeLimit / 60); // вес запроса растёт с limit
            // Малые запросы (limit не больше порога) идут с высоким приоритетом.
            var priority = limit <= OverlaySnapshotLimit
                ? HyperliquidRestPriority.High
                : HyperliquidRestPriority.Normal;
            var json = await _client
                .PostAsync(request, weight: timeoutSeconds, priority, cancellationToken)
                .ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            // A reply that is not a JSON array gives no candles.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return [];

            var candles = new List<Candle>(doc.RootElement.GetArrayLength());
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Each element is mapped with the same nowMs captured for this call; elements the
                // mapper returns as null are skipped.
                var candle = HyperliquidCandleMapper.Map(item, nowMs);
                if (candle != null)
                    candles.Add(candle);
            }

            candles.Sort((a, b) => a.OpenTime.CompareTo(b.OpenTime));
            // After the ascending sort by open time, removing from the front keeps the newest
            // safeLimit candles.
            if (candles.Count > safeLimit)
                candles.RemoveRange(0, candles.Count - safeLimit);
            // Only normal-priority requests are logged, so the frequent small high-priority
            // fetches stay quiet.
            if (priority == HyperliquidRestPriority.Normal)
            {
                _logger.LogInformation(
                    "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Получено {Count} свечей {Interval} (окно {Start}…{End})",
                    _marketLabel, symbol.Value, candles.Count, interval, effectiveStartTime, effectiveEndTime);
            }
            return candles.ToArray();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown ahead of the general handler so it is not logged as a load
            // error.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Ошибка загрузки свечей {Interval}",
                _marketLabel, symbol.Value, interval);
            throw;
        }
    }

    // ---------------- IRecentTradesRestService ------------------------------

    public async Task<IReadOnlyList<Trade>> GetRecentTrades(
        Symbol symbol, int limit, CancellationToken cancellationToken = default)
    {
        try
        {
            // Пер-market resolve; обрезка до limit = последние N по времени.
            var market = await _catalog.ResolveAsync(symbol, MarketType, cancellationToken).ConfigureAwait(false);
            if (market is null)
                return [];

            // This request has no time window, so trimming to limit happens locally after the
            // reply arrives.
            var request = $"{{\"type\":\"recentTrades\",\"coin\":{JsonSerializer.Serialize(market.Coin)}}}";
            var json = await _client.PostAsync(
                request, weight: 21, HyperliquidRestPriority.High, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);

            var trades = new List<Trade>();
            HyperliquidTradeMapper.MapArray(doc.RootElement, symbol, trades);
            trades.Sort((a, b) => a.TradeTime.CompareTo(b.TradeTime));
            // A limit of zero or less turns trimming off, and every mapped trade is returned.
            if (trades.Count > limit && limit > 0)
                trades.RemoveRange(0, trades.Count - limit);
            return trades;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[Service] [Hyperliquid] [{MarketType}] [{Symbol}] Не удалось загрузить recentTrades: {Error}",
                _marketLabel, symbol.Value, ex.Message);
            // Failures become a warning and an empty list, so callers cannot tell a failed call
            // from a coin with no trades.
            return [];
        }
    }

    /// <summary>
    /// Uses the synchronizer's timestamp when one was supplied and the local UTC clock otherwise.
    /// </summary>
    private long NowMs() => _timeSynchronizer?.GetTimestamp()
                            ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/*
 * Fetches a one-off order book snapshot over REST for the synchronizer. It builds the depth URL
 * from the market's path prefix, clamps the requested depth, and maps the JSON body into an
 * OrderBookSnapshot.
 */
using System.Text.Json;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Aster.Common.Dto;
using TradeSystem.Services.Aster.Common.Mapping;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Aster.Common.MarketData;

public sealed class AsterOrderBookSnapshotProvider : IOrderBookSnapshotProvider
{
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly string _depthPath;
    private readonly string _marketLabel;
    private readonly ILogger _logger;

    public AsterOrderBookSnapshotProvider(System.Net.Http.HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        // Fixed at construction, so one provider serves one market type.
        _depthPath = AsterPaths.Prefix(marketType) + "/depth";
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
    }

    public async Task<OrderBookSnapshot> GetSnapshot(Symbol symbol, OrderBookDepth depth, CancellationToken cancellationToken)
    {
        // For example, a depth of 2 is sent as 5, and 5000 as 1000.
        var limit = Math.Clamp(depth.Value, 5, 1000);
        // The relative URL resolves against the HttpClient's BaseAddress.
        var url = $"{_depthPath}?symbol={symbol.Value}&limit={limit}";

        _logger.LogInformation(
            "[Service] [Aster] [{MarketType}] [{Symbol}] Getting orderbook snapshot, depth: {Depth}",
            _marketLabel, symbol.Value, limit);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            // A non-success status throws HttpRequestException, which is logged below and
            // rethrown.
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var dto = JsonSerializer.Deserialize<AsterOrderBookSnapshotDto>(body);

            if (dto is null)
            {
                // A JSON body of null reaches this point; the thrown exception skips the error log
                // below because of the filter.
                throw new InvalidOperationException("Aster order book snapshot deserialization returned null.");
            }

            var snapshot = AsterOrderBookMapper.MapSnapshot(dto);

            _logger.LogInformation(
                "[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook snapshot received. LastUpdateId: {LastUpdateId}, Bids: {Bids}, Asks: {Asks}",
                _marketLabel, symbol.Value, snapshot.LastUpdateId, snapshot.Bids.Count, snapshot.Asks.Count);

            return snapshot;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // The filter lets any InvalidOperationException pass unlogged. Other failures,
            // cancellation included, are logged as errors and rethrown with their stack intact.
            _logger.LogError(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] Failed to get orderbook snapshot", _marketLabel, symbol.Value);
            throw;
        }
    }
}

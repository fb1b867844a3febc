/*
 * Fetches a REST order-book snapshot for one symbol at a requested depth. It deserializes the body
 * into a DTO, converts it with DepthSnapshotMapper and logs the update id and level counts. HTTP
 * and parse failures are logged and rethrown to the caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Market.Models;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Mexc.Spot.MarketData
{
    public sealed class MexcSpotOrderBookSnapshotProvider : IOrderBookSnapshotProvider
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<MexcSpotOrderBookSnapshotProvider> _logger;
        public MexcSpotOrderBookSnapshotProvider(HttpClient httpClient, ILogger<MexcSpotOrderBookSnapshotProvider> logger) { _httpClient = httpClient; _logger = logger; }
        public async Task<OrderBookSnapshot> GetSnapshot(Symbol symbol, OrderBookDepth depth, CancellationToken cancellationToken)
        {
            // The symbol goes into the query exactly as given, without the upper-casing the stream
            // names use.
            var url = $"{StringTable.GetString470()}{symbol.Value}{StringTable.GetString453()}{depth.Value}";
            _logger.LogInformation(StringTable.GetString471(), symbol.Value, depth.Value);
            try
            {
                using var response = await _httpClient.GetAsync(url, cancellationToken); response.EnsureSuccessStatusCode(); var json = await response.Content.ReadAsStringAsync(cancellationToken);
                // A null DTO raises InvalidOperationException. The catch filter lets any
                // InvalidOperationException pass through without a second error log, while a
                // non-success status from EnsureSuccessStatusCode is logged and rethrown.
                var dto = JsonSerializer.Deserialize<OrderBookSnapshot2>(json); if (dto == null) { _logger.LogError(StringTable.GetString472(), symbol.Value); throw new InvalidOperationException(StringTable.GetString473()); }
                var snapshot = DepthSnapshotMapper.ToSnapshot(dto);
                _logger.LogInformation(StringTable.GetString474(), symbol.Value, snapshot.LastUpdateId, snapshot.Bids.Count, snapshot.Asks.Count);
                return snapshot;
            }
            catch (Exception ex) when (ex is not InvalidOperationException) { _logger.LogError(ex, StringTable.GetString475(), symbol.Value); throw; }
        }
    }
}

/*
 * Downloads the full list of Gate.io spot currency pairs over HTTP, keeps only those whose trade
 * status is tradable, and turns each into an Instrument with exchange id "GateIo", spot market
 * type and a contract size of 1. The response must be a top-level JSON array; any other shape is
 * logged and yields an empty collection instead of an error. Base and quote assets come from the
 * pair's own fields and fall back to splitting the id. The result is sorted by symbol, and any
 * failure is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Spot.MarketData;

/// <summary>
/// Сервис получения информации об инструментах Gate.io Spot.
/// GET /api/v4/spot/currency_pairs — список всех спотовых валютных пар, фильтруем trade_status=tradable.
/// </summary>
public sealed class GateIoSpotInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GateIoSpotInstrumentService> _logger;

    public GateIoSpotInstrumentService(HttpClient httpClient, ILogger<GateIoSpotInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        const string endpoint = "/api/v4/spot/currency_pairs";
        _logger.LogInformation("[Service] [GateIo] [Spot] Loading instruments from {Url}", endpoint);

        try
        {
            // The path is relative, so the injected HttpClient needs a base address; a non-success
            // status throws here and ends in the catch below, which logs and rethrows.
            using var response = await _httpClient.GetAsync(endpoint, cancellationToken);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
            {
                // Only the first 200 characters go to the log, so an error body of 5,000
                // characters appears as its first 200.
                _logger.LogWarning(
                    "[Service] [GateIo] [Spot] Unexpected response: {Preview}",
                    body.Length > 200 ? body.Substring(0, 200) : body);

                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            foreach (var item in root.EnumerateArray())
            {
                var id = GateIoJson.ReadString(item, "id")!;
                if (string.IsNullOrEmpty(id)) continue;

                // A missing trade_status compares unequal to "tradable" and drops the pair; letter
                // case is ignored.
                if (!string.Equals(GateIoJson.ReadString(item, "trade_status"), "tradable", StringComparison.OrdinalIgnoreCase))
                    continue;

                var baseAsset = GateIoJson.ReadString(item, "base") ?? string.Empty;
                var quoteAsset = GateIoJson.ReadString(item, "quote") ?? string.Empty;
                if (baseAsset.Length == 0 || quoteAsset.Length == 0)
                {
                    // Имя пары состоит из базового и котирующего актива через подчёркивание.
                    var idx = id.LastIndexOf('_');
                    // The split uses the last underscore, so "BTC_USDT" gives idx 3, base "BTC"
                    // and quote "USDT"; no underscore (idx -1), a leading one or a trailing one
                    // skips the pair.
                    if (idx <= 0 || idx >= id.Length - 1) continue;
                    baseAsset = id[..idx];
                    quoteAsset = id[(idx + 1)..];
                }

                var pricePrecision = GateIoJson.ReadInt(item, "precision", 2);
                var volumePrecision = GateIoJson.ReadInt(item, "amount_precision", 2);

                var isPremarket = string.Equals(
                    GateIoJson.ReadString(item, "type"), "premarket", StringComparison.OrdinalIgnoreCase);

                instruments.Add(new Instrument(
                    exchangeId: "GateIo",
                    symbol: id,
                    marketType: MarketType.Spot,
                    pricePrecision: pricePrecision,
                    quantityPrecision: volumePrecision,
                    baseAsset: baseAsset,
                    quoteAsset: quoteAsset,
                    isPreLaunch: isPremarket,
                    contractSize: 1m));
            }

            // Ordinal comparison makes the order independent of culture and of the order the
            // exchange returned.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));

            _logger.LogInformation("[Service] [GateIo] [Spot] Loaded {Count} instruments", instruments.Count);
            return instruments;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Spot] Failed to load instruments");
            throw;
        }
    }
}

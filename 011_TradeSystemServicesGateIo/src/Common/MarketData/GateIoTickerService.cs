/*
 * Fetches every ticker of one market with a single REST GET and maps each element through
 * GateIoTickerMapper. The market given to the constructor fixes both the endpoint and the log
 * label, and any value other than Spot is treated as USDT futures. A non-array response is logged
 * and returns an empty list. Elements the mapper rejects are skipped, and HTTP or parse failures
 * are logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.GateIo.Common.Mapping;

namespace TradeSystem.Services.GateIo.Common.MarketData;

public sealed class GateIoTickerService : ITickerService
{
    private readonly HttpClient _httpClient;
    private readonly string _url;
    private readonly string _label;
    private readonly ILogger _logger;

    public string ExchangeId => "GateIo";
    public MarketType MarketType { get; }

    /// <summary>
    /// The URLs are relative, so GetAsync depends on the client already having a BaseAddress.
    /// </summary>
    public GateIoTickerService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        // GET /spot/tickers + /futures/usdt/tickers: изменение цены и ставка фандинга за REST-цикл (без WS).
        _url = marketType == MarketType.Spot ? "/api/v4/spot/tickers" : "/api/v4/futures/usdt/tickers";
        _label = marketType == MarketType.Spot ? "Spot" : "USDT-Futures";
        _logger = logger;
    }

    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [Screener] [GateIo] [{Label}] GET {Url}", _label, _url);

        try
        {
            using var response = await _httpClient.GetAsync(_url, cancellationToken);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var arr = doc.RootElement;

            if (arr.ValueKind != JsonValueKind.Array)
            {
                // Only the first 200 characters of an unexpected body are logged, which keeps the
                // warning bounded.
                _logger.LogWarning(
                    "[Service] [Screener] [GateIo] [{Label}] Unexpected response: {Preview}",
                    _label,
                    json.Length > 200 ? json[..200] : json);
                return Array.Empty<TickerData>();
            }

            var items = new List<TickerData>(arr.GetArrayLength());
            foreach (var t in arr.EnumerateArray())
            {
                // No funding table is passed here, so the next funding time and interval come only
                // from each ticker's own fields.
                var ticker = GateIoTickerMapper.Map(t);
                if (ticker is not null)
                {
                    items.Add(ticker);
                }
            }

            _logger.LogInformation("[Service] [Screener] [GateIo] [{Label}] {Count} tickers", _label, items.Count);
            return items;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [GateIo] [{Label}] Failed", _label);
            // A plain throw keeps the stack trace. Cancellation through the token is also caught
            // here and logged as an error before it propagates.
            throw;
        }
    }
}

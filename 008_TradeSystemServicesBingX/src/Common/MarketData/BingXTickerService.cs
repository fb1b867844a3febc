/*
 * Fetches a one-shot BingX ticker snapshot over HTTP and maps it to TickerData. GetTickers
 * requests the configured URL and checks that "code" is 0 and "data" exists. It then calls
 * GetFunding and passes the resulting dictionary to BingXTickerMapper for every item. GetFunding
 * queries the premium index only when MarketType is Futures, and it turns the rates into
 * percentages. Failures inside GetFunding are logged and give an empty or partial dictionary, so a
 * snapshot still returns; errors in the main request are logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.BingX.Common.Mapping;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.BingX.Common.MarketData;

/// <summary>
/// Снапшот тикеров BingX по REST для spot и perpetual: разбор ответа, маппинг, обогащение фандингом (только использует <see cref="HttpClient"/>, без WebSocket).
/// </summary>
public sealed class BingXTickerService : ITickerService
{
    /// <summary>
    /// The funding request uses a relative path, so it resolves against this client's BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Address of the ticker snapshot, used as given on every call.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Text placed only in log lines, to tell instances apart.
    /// </summary>
    private readonly string _label;
    private readonly ILogger _logger;

    /// <inheritdoc />
    public string ExchangeId => "BingX";

    /// <inheritdoc />
    public MarketType MarketType { get; }

    /// <summary>Создаёт экземпляр. Усечённый пример вызова:</summary>
    /// <remarks>
    /// new BingXTickerService(http, MarketType.Spot, url, label, logger)
    /// </remarks>
    public BingXTickerService(HttpClient httpClient, MarketType marketType, string url, string label, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _url = url;
        _label = label;
        _logger = logger;
    }

    /// <summary>Асинхронное получение тикеров.</summary>
    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [Screener] [BingX] [{Label}] GET {Url}", _label, _url);
        try
        {
            using var response = await _httpClient.GetAsync(_url, cancellationToken);
            // A non-success status throws here and goes through the catch below, which logs and
            // rethrows.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            // Any "code" other than 0, including a missing one read as -1, or a missing "data"
            // gives an empty list rather than an exception.
            if (BingXRestParse.ReadInt(root, "code", -1) != 0 || !root.TryGetProperty("data", out var data))
            {
                _logger.LogWarning("[Service] [Screener] [BingX] [{Label}] Unexpected response. Code={Code}",
                    _label, BingXRestParse.ReadInt(root, "code", -1));
                return [];
            }

            // Funding is requested only after the snapshot has passed its checks, so a rejected
            // snapshot costs a single request.
            var funding = await GetFunding(cancellationToken);

            var list = new List<TickerData>();
            // The snapshot "data" may be an array of tickers or one ticker object; any other kind
            // gives an empty list.
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    var map = BingXTickerMapper.Map(item, funding);
                    if (map is not null) list.Add(map);
                }
            }
            else if (data.ValueKind == JsonValueKind.Object)
            {
                var one = BingXTickerMapper.Map(data, funding);
                if (one is not null) list.Add(one);
            }

            _logger.LogInformation("[Service] [Screener] [BingX] [{Label}] {Count} tickers",
                _label, list.Count);
            return list;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [BingX] [{Label}] Failed", _label);
            // The exception is rethrown with its original stack after logging, so callers see the
            // failure.
            throw;
        }
    }

    // Только для perp: /openApi/swap/v2/quote/premiumIndex — lastFundingRate per symbol (в spot endpoint'а нет).
    private async Task<Dictionary<string, (decimal RatePercent, DateTime FundingTime)>> GetFunding(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, (decimal, DateTime)>(StringComparer.Ordinal);
        // Spot instances return the empty dictionary without sending a request.
        if (MarketType != MarketType.Futures) return result;

        try
        {
            using var response = await _httpClient.GetAsync("/openApi/swap/v2/quote/premiumIndex", cancellationToken);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            if (BingXRestParse.ReadInt(root, "code", -1) != 0 || !root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Array) return result;

            foreach (var item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("symbol", out var symp)) continue;
                var symbol = symp.GetString();
                if (string.IsNullOrEmpty(symbol)) continue;
                if (!item.TryGetProperty("lastFundingRate", out var fp) || !BingXWsCodec.TryReadDecimal(fp, out var rate)) continue;
                // Entries without a symbol, a readable rate or a positive next funding time in ms
                // are skipped.
                if (!item.TryGetProperty("nextFundingTime", out var tp) || !BingXWsCodec.TryReadInt64(tp, out var ms) || ms <= 0) continue;
                // The rate is a fraction turned into a percent, so 0.0001 becomes 0.01. A repeated
                // symbol overwrites the earlier entry.
                result[symbol] = (rate * 100m, DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
            }
            _logger.LogInformation("[Service] [Screener] [BingX] [{Label}] premiumIndex: {Count} ставок", _label, result.Count);
        }
        catch (Exception ex)
        {
            // Any failure in this method ends here, and the entries gathered before it are still
            // returned.
            _logger.LogWarning(ex, "[Service] [Screener] [BingX] [{Label}] Не удалось получить premiumIndex — снапшот без фандинга", _label);
        }
        return result;
    }
}

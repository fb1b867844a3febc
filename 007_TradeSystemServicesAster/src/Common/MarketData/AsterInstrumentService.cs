/*
 * Fetches the exchangeInfo document for one Aster market, filters its symbols down to trading,
 * USDT-quoted instruments and maps them to Instrument objects sorted by symbol. GetInstruments
 * first returns the cached list if it is younger than one minute. Otherwise it sends an HTTP GET,
 * deserializes the body into AsterExchangeInfoDto, runs each symbol through a fixed chain of
 * filters and takes precision values from ReadFilters. A response with no symbols returns an empty
 * array and is not cached, so the next call asks again. Any exception is logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.Aster.Common.Dto;
using Instrument = TradeSystem.Core.Common.Instrument;

namespace TradeSystem.Services.Aster.Common.MarketData;

/// <summary>
/// Аster exchangeInfo → список <see cref="Instrument"/>. Кэшируется на 1 минуту:
/// символы почти не меняются, но задача-монитор вызывает метод каждый цикл.
/// </summary>
public sealed class AsterInstrumentService : IInstrumentService
{
    /// <summary>
    /// Compared case-insensitively with each symbol's status; any other status is counted in
    /// skippedStatus.
    /// </summary>
    private const string TradingStatus = "TRADING";
    /// <summary>
    /// Required only when the service is for the futures market; on spot the contract type is not
    /// checked.
    /// </summary>
    private const string PerpetualContractType = "PERPETUAL";
    /// <summary>
    /// Excluded only on the spot market; futures symbols with this prefix pass the check.
    /// </summary>
    private const string TestSymbolPrefix = "TEST";
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);

    private readonly HttpClient _httpClient;
    private readonly MarketType _marketType;
    private readonly string _url;
    private readonly string _marketLabel;
    private readonly ILogger _logger;

    /// <summary>
    /// Last stored result. It stays null until a response with at least one symbol arrives, and it
    /// is stored even if every symbol was then filtered out.
    /// </summary>
    private IReadOnlyCollection<Instrument>? _cached;
    /// <summary>
    /// Time the cached list was stored; always read together with _cached.
    /// </summary>
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public AsterInstrumentService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        _marketType = marketType;
        // Built once from the market prefix, so one instance always queries one market.
        _url = AsterPaths.Prefix(marketType) + "/exchangeInfo";
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // The field is copied to a local so the null check and the return use the same reference.
        var cached = _cached;
        // Example: a list stored 59 seconds ago is returned as is; at exactly 60 seconds the
        // difference is no longer below CacheLifetime, and a new request is made.
        if (cached != null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            return cached;

        _logger.LogInformation("[Service] [Aster] [{MarketType}] Getting instruments from {Url}",
            _marketLabel, _url);

        try
        {
            using var response = await _httpClient.GetAsync(_url, cancellationToken);
            // A non-2xx status throws here and ends up in the catch block, which logs and
            // rethrows.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Deserialize yields null when the body is the JSON literal null; that case is handled
            // together with an empty symbol list.
            var info = JsonSerializer.Deserialize<AsterExchangeInfoDto>(json);

            // This path returns before the cache is written, so the old cache timestamp stays and
            // the next call fetches again.
            if (info == null || info.Symbols.Count == 0)
            {
                _logger.LogWarning("[Service] [Aster] [{MarketType}] No instruments in response", _marketLabel);
                return Array.Empty<Instrument>();
            }

            // Capacity is the symbol count, an upper bound since filtering only removes entries.
            var instruments = new List<Instrument>(info.Symbols.Count);
            var skippedStatus = 0;
            var skippedQuote = 0;
            var skippedOther = 0;

            // The order of the checks decides which counter a rejected symbol lands in; for
            // example, a non-trading quarterly futures symbol counts under status, not other.
            foreach (var symbol in info.Symbols)
            {
                // A symbol with no name is skipped before any other check and counted as other.
                if (string.IsNullOrEmpty(symbol.Symbol))
                {
                    skippedOther++;
                    continue;
                }

                if (!string.Equals(symbol.Status, TradingStatus, StringComparison.OrdinalIgnoreCase))
                {
                    skippedStatus++;
                    continue;
                }

                // Фьючерсный рынок Aster также содержит кварталы (_240329 и т.п.);
                // в торговлю входит только вечная USDT-M perpetual.
                if (_marketType == MarketType.Futures &&
                    !string.Equals(symbol.ContractType, PerpetualContractType,
                        StringComparison.OrdinalIgnoreCase))
                {
                    skippedOther++;
                    continue;
                }

                // Только USDT-расчётные пары.
                if (!string.Equals(symbol.QuoteAsset, "USDT", StringComparison.OrdinalIgnoreCase))
                {
                    skippedQuote++;
                    continue;
                }

                // Спотовые служебные тикеры с префиксом TEST в торговлю не входят.
                if (_marketType == MarketType.Spot &&
                    symbol.Symbol.StartsWith(TestSymbolPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    skippedOther++;
                    continue;
                }

                (var pricePrecision, var quantityPrecision, var minQuantity, var minNotionalUsdt) =
                    ReadFilters(symbol);

                // quotePrecision is passed only when positive; zero or a negative value becomes
                // null.
                instruments.Add(new Instrument(
                    exchangeId: "Aster",
                    symbol: symbol.Symbol,
                    marketType: _marketType,
                    pricePrecision: pricePrecision,
                    quantityPrecision: quantityPrecision,
                    baseAsset: symbol.BaseAsset,
                    quoteAsset: symbol.QuoteAsset,
                    quotePrecision: symbol.QuotePrecision > 0 ? symbol.QuotePrecision : null));
            }

            // Ordinal comparison keeps the order the same on every machine, whatever the culture.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));

            _logger.LogInformation(
                "[Service] [Aster] [{MarketType}] Retrieved {Count} instruments (total {Total}; skipped: status={Status}, quote={Quote}, other={Other})",
                _marketLabel, instruments.Count, info.Symbols.Count, skippedStatus, skippedQuote, skippedOther);

            // The cache and its timestamp are written only after the whole list is built and
            // sorted.
            _cached = instruments;
            _cachedAtUtc = DateTime.UtcNow;
            return instruments;
        }
        catch (Exception ex)
        {
            // On failure the cache is left untouched; if it has expired it is not served, so the
            // next call tries the request again.
            _logger.LogError(ex, "[Service] [Aster] [{MarketType}] Failed to get instruments", _marketLabel);
            throw;
        }
    }

    /// <summary>
    /// Точность цены (<c>PRICE_FILTER.tickSize</c>) и количества (<c>LOT_SIZE.stepSize</c>),
    /// минимальное количество базового актива (<c>LOT_SIZE.minQty</c>) и минимальный
    /// оборот в USDT из блока <c>MIN_NOTIONAL</c> (поле notional, иначе minNotional).
    /// </summary>
    private static (int PricePrecision, int QuantityPrecision, decimal? MinQuantity, decimal? MinNotionalUsdt)
        ReadFilters(AsterSymbolDto symbol)
    {
        // Symbol-level precisions are the starting values; they stay in place when the matching
        // filter is missing.
        var pricePrecision = symbol.PricePrecision;
        var quantityPrecision = symbol.QuantityPrecision;
        decimal? minQuantity = null;
        decimal? minNotionalUsdt = null;

        // With no filter block, the result is the symbol-level precisions with both minimums null.
        if (symbol.Filters == null)
            return (pricePrecision, quantityPrecision, minQuantity, minNotionalUsdt);

        // Filter types match exact, case-sensitive strings and unknown types are ignored; a
        // repeated filter type overwrites the values of an earlier one.
        foreach (var filter in symbol.Filters)
        {
            switch (filter.FilterType)
            {
                case "PRICE_FILTER":
                    // The current precision is passed as the second argument of
                    // PrecisionFromStepSize along with the tick size.
                    pricePrecision = AsterJson.PrecisionFromStepSize(filter.TickSize, pricePrecision);
                    break;
                case "LOT_SIZE":
                    quantityPrecision = AsterJson.PrecisionFromStepSize(filter.StepSize, quantityPrecision);
                    // Only values that PositiveDecimal accepts are kept; otherwise the minimum
                    // stays null.
                    minQuantity = AsterJson.PositiveDecimal(filter.MinQty);
                    break;
                case "MIN_NOTIONAL":
                    // notional takes precedence; minNotional is read only when the first lookup
                    // gives null.
                    minNotionalUsdt = AsterJson.PositiveDecimal(filter.Notional)
                        ?? AsterJson.PositiveDecimal(filter.MinNotional);
                    break;
            }
        }

        return (pricePrecision, quantityPrecision, minQuantity, minNotionalUsdt);
    }
}

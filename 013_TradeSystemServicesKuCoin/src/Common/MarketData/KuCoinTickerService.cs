/*
 * Fetches a KuCoin ticker snapshot over HTTP for the one market chosen in the constructor, keeps
 * the supported symbols, and maps each one with KuCoinTickerMapper. For futures, it also joins
 * funding data from a second endpoint. That funding data is held in _funding and stamped with
 * _fundingLoadedAtUtc, and it is reloaded at most once per FundingCacheLifetime, even after a
 * failed load. As a result, funding problems never fail the ticker request, but they can leave
 * funding stale or empty. A bad ticker envelope gives an empty list; other ticker failures are
 * logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.KuCoin.Common.Mapping;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TradeSystem.Services.KuCoin.Common.MarketData;

/// <summary>
/// Снимок тикеров KuCoin для spot и USDT-M futures. Ответ разбирается одинаково для обоих рынков;
/// у futures берутся только символы USDTM.
/// Funding подтягивается по доп. эндпоинту и кэшируется на <see cref="FundingCacheLifetime"/>.
/// </summary>
public sealed class KuCoinTickerService : ITickerService
{
    /// <summary>
    /// Minimum gap between funding load attempts, whether or not the last one succeeded.
    /// </summary>
    private static readonly TimeSpan FundingCacheLifetime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Matched ordinally (case-sensitive); futures symbols without this suffix are dropped.
    /// </summary>
    private const string FuturesSymbolSuffix = "USDTM";

    private readonly HttpClient _httpClient;
    private readonly bool _isSpot;
    private readonly string _url;
    private readonly string _label;
    private readonly ILogger _logger;

    public string ExchangeId => "KuCoin";

    public MarketType MarketType { get; }

    // Funding кэшируем с таймштампом: после сбоя повторная загрузка не раньше, чем через FundingCacheLifetime.
    private Dictionary<string, (decimal Rate, DateTime? NextFundingTime, int? IntervalHours)> _funding
        = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue makes the first GetFunding call always go to the network.
    /// </summary>
    private DateTime _fundingLoadedAtUtc = DateTime.MinValue;

    public KuCoinTickerService(HttpClient httpClient, MarketType marketType, ILogger logger)
    {
        _httpClient = httpClient;
        MarketType = marketType;
        _isSpot = marketType == MarketType.Spot;
        // A relative path, resolved against the HttpClient's base address.
        _url = "/api/ua/v2/market/ticker?tradeType=" + (_isSpot ? "SPOT" : "FUTURES");
        _label = _isSpot ? "Spot" : "USDT-Futures";
        _logger = logger;
    }

    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(_url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            // A bad envelope or list is logged with at most the first 200 characters of the body,
            // and the call returns an empty list instead of throwing.
            if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error)
                || !KuCoinJson.TryGetList(data, out var list))
            {
                _logger.LogWarning(
                    "[Service] [Screener] [KuCoin] [{Label}] Unexpected response ({Error}): {Preview}",
                    _label, error, body.Length > 200 ? body[..200] : body);
                return Array.Empty<TickerData>();
            }

            // Funding is fetched only for futures and only after the ticker response has parsed.
            var funding = _isSpot ? null : await GetFunding(cancellationToken).ConfigureAwait(false);
            var result = new List<TickerData>(list.GetArrayLength());

            foreach (var t in list.EnumerateArray())
            {
                var symbol = KuCoinJson.ReadString(t, "symbol");
                if (string.IsNullOrEmpty(symbol))
                {
                    continue;
                }

                string quoteAsset;
                if (_isSpot)
                {
                    // Spot symbols that TrySplitSpot cannot split are skipped; the quote asset
                    // comes from the split.
                    if (!KuCoinSymbols.TrySplitSpot(symbol, out _, out quoteAsset))
                    {
                        continue;
                    }
                }
                else
                {
                    if (!symbol.EndsWith(FuturesSymbolSuffix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Fixed to USDT, since only symbols with the USDTM suffix get this far.
                    quoteAsset = "USDT";
                }

                (decimal Rate, DateTime? NextFundingTime, int? IntervalHours)? symbolFunding = null;
                // A contract missing from the funding map gets null funding and is still returned.
                if (funding is not null && funding.TryGetValue(symbol, out var entry))
                {
                    symbolFunding = entry;
                }

                var ticker = KuCoinTickerMapper.Map(t, symbol, quoteAsset, _isSpot, symbolFunding);
                if (ticker is not null)
                {
                    result.Add(ticker);
                }
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on without logging; any other error is logged and rethrown to
            // the caller, such as the stream's poll loop.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [KuCoin] [{Label}] Failed", _label);
            throw;
        }
    }

    private async Task<Dictionary<string, (decimal Rate, DateTime? NextFundingTime, int? IntervalHours)>> GetFunding(
        CancellationToken cancellationToken)
    {
        const string UrlFunding = "/api/ua/v2/market/funding-rate";

        // Inside the lifetime, the current map is returned, which may be empty if earlier loads
        // failed.
        if (DateTime.UtcNow - _fundingLoadedAtUtc < FundingCacheLifetime)
        {
            return _funding;
        }

        try
        {
            using var response = await _httpClient.GetAsync(UrlFunding, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);

            if (!KuCoinJson.TryGetData(doc.RootElement, out var data, out var error)
                || !KuCoinJson.TryGetList(data, out var list))
            {
                _logger.LogWarning("[Service] [Screener] [KuCoin] [{Label}] Funding: unexpected response ({Error})",
                    _label, error);
                // Stamping the time here makes the next attempt wait a full lifetime while the
                // previous map is kept.
                _fundingLoadedAtUtc = DateTime.UtcNow;
                return _funding;
            }

            var funding = new Dictionary<string, (decimal Rate, DateTime? NextFundingTime, int? IntervalHours)>(
                list.GetArrayLength(), StringComparer.Ordinal);

            foreach (var item in list.EnumerateArray())
            {
                var symbol = KuCoinJson.ReadString(item, "symbol");
                // Entries without a symbol or a readable nextFundingRate are left out.
                if (string.IsNullOrEmpty(symbol) || !KuCoinJson.ReadDecimal(item, "nextFundingRate", out var rate))
                {
                    continue;
                }

                DateTime? next = KuCoinJson.ReadUnixMs(item, "fundingTime", out var nextMs)
                    ? DateTimeOffset.FromUnixTimeMilliseconds(nextMs).UtcDateTime
                    : null;

                // The granularity is in milliseconds and is truncated to whole hours: 28,800,000
                // gives 8, and 5,400,000 gives 1. Values under one hour give null.
                int? interval = KuCoinJson.ReadInt64(item, "currentGranularity", out var granMs) && granMs >= 3_600_000
                    ? (int)(granMs / 3_600_000)
                    : null;

                // The rate is scaled to percent: 0.0001 becomes 0.01. If a symbol appears twice,
                // the later entry wins.
                funding[symbol] = (rate * 100m, next, interval);
            }

            // The whole map is replaced, never filled in place, so a caller holding the old
            // reference never sees it half built.
            _funding = funding;
            _fundingLoadedAtUtc = DateTime.UtcNow;
            _logger.LogInformation("[Service] [Screener] [KuCoin] [{Label}] Funding обновлён: {Count} контрактов",
                _label, funding.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("[Service] [Screener] [KuCoin] [{Label}] Funding: не удалось обновить ({Error})",
                _label, ex.GetType().Name + ": " + ex.Message);
            // Failures are stamped too, so a broken endpoint is retried only once a minute and the
            // old map stays in use.
            _fundingLoadedAtUtc = DateTime.UtcNow;
        }

        return _funding;
    }
}

/*
 * Loads the USDT perpetual contract list from the public contracts endpoint and maps each trading
 * or prelaunch entry to an Instrument. FetchWithRetry gets the raw body, giving each try its own
 * 20-second timeout, with up to three tries. GetInstruments then parses the body, filters entries
 * by status and name shape, and derives the precisions and contract size. It sorts the result by
 * symbol and, when a contract-size cache was injected, seeds the cache with every symbol's size.
 * Any failure is logged and rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.UsdtFutures.MarketData;

/// <summary>
/// Список USDT-perp контрактов (<c>GET /futures/usdt/contracts</c>) → <see cref="Instrument"/>.
/// Endpoint открытый. <c>name</c> = <c>BTC_USDT</c>, <c>ContractSize</c> = <c>quanto_multiplier</c>
/// (размер одного контракта в базовой монете), <c>MinQty</c> = <c>order_size_min × quanto_multiplier</c>,
/// <c>PricePrecision</c> из <c>order_price_round</c>.
/// </summary>
public sealed class GateIoUsdtFuturesInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<GateIoUsdtFuturesInstrumentService> _logger;
    /// <summary>
    /// Optional. When it is null, loading still works and no sizes are seeded.
    /// </summary>
    private readonly GateIoContractSizeCache? _contractSizes;

    public GateIoUsdtFuturesInstrumentService(
        HttpClient httpClient,
        ILogger<GateIoUsdtFuturesInstrumentService> logger,
        GateIoContractSizeCache? contractSizes = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        _contractSizes = contractSizes;
    }

    /// <summary>Тайм-аут одной попытки загрузки списка контрактов; попыток не больше
    /// <see cref="MaxAttempts"/>.</summary>
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(20);
    private const int MaxAttempts = 3;

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "[Service] [GateIo] [USDT-Futures] Loading contracts from {Url}",
            "/api/v4/futures/usdt/contracts");

        try
        {
            var payload = await FetchWithRetry("/api/v4/futures/usdt/contracts", cancellationToken);
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;

            // A non-array body, such as an error object, gives an empty list without throwing; the
            // log shows at most the first 200 characters.
            if (root.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [GateIo] [USDT-Futures] Unexpected response: {Preview}",
                    payload.Length > 200 ? payload[..200] : payload);
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();
            foreach (var item in root.EnumerateArray())
            {
                var name = GateIoJson.ReadString(item, "name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // GateIo status: берутся только "trading" и "prelaunch" (заявки принимаются,
                // торги ещё не начались); остальные статусы пропускаются.
                var status = GateIoJson.ReadString(item, "status") ?? "trading";
                // A missing status counts as trading, and the comparison ignores case, so
                // "Trading" also passes.
                var isTrading = string.Equals(status, "trading", StringComparison.OrdinalIgnoreCase);
                var isPrelaunch = string.Equals(status, "prelaunch", StringComparison.OrdinalIgnoreCase);
                if (!isTrading && !isPrelaunch)
                {
                    continue;
                }

                // `name` — "BTC_USDT": в этой паре базой выступает первая монета.
                var underscore = name.LastIndexOf('_');
                // Splits at the last underscore, so "BTC_USDT" gives base BTC and quote USDT. A
                // name with no underscore, or with one at the start or end, is skipped.
                if (underscore <= 0 || underscore == name.Length - 1)
                {
                    continue;
                }

                var baseAsset = name[..underscore];
                var quoteAsset = name[(underscore + 1)..];
                // Precision comes from the price step size, with 2 passed as the fallback.
                var pricePrecision = GateIoJson.PrecisionFromStepSize(
                    GateIoJson.ReadString(item, "order_price_round"),
                    2);

                // Quantity precision is 1 only when enable_decimal reads as true; a missing or
                // false value gives 0.
                var quantityPrecision = GateIoJson.ReadBool(item, "enable_decimal") == true ? 1 : 0;
                // The contract size falls back to 1 when quanto_multiplier yields null.
                var contractSize = GateIoJson.PositiveDecimal(item, "quanto_multiplier") ?? 1m;
                var minQty = GateIoJson.PositiveDecimal(item, "order_size_min");
                var isPreMarket = isPrelaunch || GateIoJson.ReadBool(item, "is_pre_market");

                // Контракты в статусе prelaunch или с флагом `is_pre_market` помечаются как пре-маркет.
                instruments.Add(new Instrument(
                    exchangeId: "GateIo",
                    symbol: name,
                    marketType: MarketType.Futures,
                    pricePrecision: pricePrecision,
                    quantityPrecision: quantityPrecision,
                    baseAsset: baseAsset,
                    quoteAsset: quoteAsset,
                    isPreLaunch: isPreMarket,
                    contractSize: contractSize));
            }

            // Ordinal comparison makes the order independent of culture and of the order the API
            // returned.
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            // The cache is seeded only after the whole list is built, so an exception while
            // parsing leaves it untouched.
            _contractSizes?.SeedAll(instruments.Select(i => new KeyValuePair<string, decimal>(i.Symbol.Value, i.ContractSize)));

            _logger.LogInformation(
                "[Service] [GateIo] [USDT-Futures] Loaded {Count} contracts", instruments.Count);
            return instruments;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [USDT-Futures] Failed to load contracts");
            // Rethrowing keeps the original stack trace; the caller sees the same exception after
            // it is logged here.
            throw;
        }
    }

    /// <summary>Загрузка с отдельным тайм-аутом на каждую попытку; повторяется до
    /// <see cref="MaxAttempts"/> раз, пока не отменён внешний токен.</summary>
    private async Task<string> FetchWithRetry(string url, CancellationToken cancellationToken)
    {
        // The loop ends only by returning on success or by letting an exception escape. That
        // happens on the third failure, or on any failure after the caller's token is cancelled.
        for (var attempt = 1; ; attempt++)
        {
            // Cancelling the caller's token also cancels this try through the linked source, while
            // CancelAfter limits only the current try; the source is disposed each iteration.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptCts.CancelAfter(AttemptTimeout);
            try
            {
                using var response = await _httpClient.GetAsync(url, attemptCts.Token);
                // A non-success status throws here, so it is retried the same way as a network
                // error.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(attemptCts.Token);
            }
            catch (Exception ex) when (attempt < MaxAttempts && !cancellationToken.IsCancellationRequested)
            {
                // The next try starts at once, with no delay. The exception object is left out of
                // the log; only its type and message are recorded.
                _logger.LogWarning(
                    "[Service] [GateIo] [USDT-Futures] Попытка {Attempt}/{Max} загрузки контрактов не удалась ({Error}), повтор",
                    attempt, MaxAttempts, $"{ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}

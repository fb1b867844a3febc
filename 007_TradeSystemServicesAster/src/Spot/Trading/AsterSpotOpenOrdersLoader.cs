/*
 * Loads the account's open spot orders from Aster's REST API and turns them into ActiveOrder
 * values. Credentials are read first, and when they are missing or invalid the request is skipped
 * with an empty result. Otherwise one authenticated GET is sent, optionally filtered by symbol.
 * Each array element goes through the shared Aster order response parser and the futures loader's
 * mapping, tagged as Spot. Errors other than cancellation are logged and also give an empty list,
 * so callers cannot tell "no orders" from "request failed".
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.Trading;
using TradeSystem.Services.Aster.UsdtFutures.Trading;

namespace TradeSystem.Services.Aster.Spot.Trading;

public sealed class AsterSpotOpenOrdersLoader : IOpenOrdersLoader
{
    public MarketType MarketType => MarketType.Spot;

    private const string Path = "/api/v3/openOrders";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterSpotOpenOrdersLoader> _logger;

    public AsterSpotOpenOrdersLoader(
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<AsterSpotOpenOrdersLoader> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        // Credentials are looked up under the "Aster" key, the same key the trade history service
        // uses.
        var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
        {
            _logger.LogWarning("[Service] [Aster] [Spot] [OpenOrders] Учётные данные не найдены — пропуск");
            return Array.Empty<ActiveOrder>();
        }

        try
        {
            // With no symbol the query dictionary is null, so no symbol parameter is sent at all
            // rather than an empty one.
            var qs = !string.IsNullOrEmpty(symbol)
                ? new Dictionary<string, string> { ["symbol"] = symbol }
                : null;

            using var doc = await _http
                .GetAsync(Path, qs, credentials, cancellationToken)
                .ConfigureAwait(false);

            var result = new List<ActiveOrder>();
            // A root that is not an array, such as an error object, leaves the list empty instead
            // of throwing.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    var resp = AsterOrderResponse.Parse(item);
                    // Rows for which the futures mapping returns null are dropped, so the count
                    // logged below can be smaller than the array length.
                    var mapped = AsterFuturesOpenOrdersLoader.Map(resp, MarketType.Spot, "Aster");
                    if (mapped is not null) result.Add(mapped.Value);
                }
            }

            _logger.LogInformation(
                "[Service] [Aster] [Spot] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
                result.Count, symbol ?? "*");
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's token stops the load instead of being
            // turned into an empty result by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Aster] [Spot] [OpenOrders] Ошибка загрузки открытых ордеров");
            return Array.Empty<ActiveOrder>();
        }
    }
}

/*
 * Fetches the account's USDT futures positions over authenticated REST, turns each JSON row into a
 * position whose amount is in units rather than contracts, and keeps only rows with a nonzero
 * amount. GetOpenPositions reads the list and loads contract multipliers from the shared cache
 * only when some row has a nonzero currentQty. It then maps each row through the position's
 * FromJson with that symbol's multiplier. GetPosition reuses the full request and picks one symbol
 * from it, so each call costs one whole positions request.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Position;

/// <summary>
/// Открытые позиции аккаунта KuCoin Futures (`GET /api/v1/positions`, валюта USDT). Возвращаются только позиции с ненулевым размером;
/// пустой список — не ошибка.
/// </summary>
public sealed class KuCoinClassicFuturesPositionRestService
{
    private const string Path = "/api/v1/positions";

    /// <summary>
    /// Static and shared by every call; each request filters positions by USDT.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Query = new Dictionary<string, string> { ["currency"] = "USDT" };

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly KuCoinContractSizeCache _contractSizes;
    private readonly ILogger<KuCoinClassicFuturesPositionRestService> _logger;

    public KuCoinClassicFuturesPositionRestService(KuCoinAuthenticatedHttpService http,
                                                   KuCoinContractSizeCache contractSizes,
                                                   ILogger<KuCoinClassicFuturesPositionRestService> logger)
    {
        _http = http;
        _contractSizes = contractSizes;
        _logger = logger;
    }

    public async Task<IReadOnlyList<KuCoinClassicFuturesPosition>> GetOpenPositions(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        var result = new List<KuCoinClassicFuturesPosition>();

        using var doc = await _http.GetAsync(Path, Query, credentials, cancellationToken).ConfigureAwait(false);

        // A response without a list gives the same empty result as an account with no positions,
        // told apart only by the warning.
        if (!KuCoinJson.TryGetList(doc.RootElement, out var list))
        {
            _logger.LogWarning("[Service] [KuCoin] [Futures] [Position] Неожиданный ответ positions");
            return result;
        }

        //Множители контрактов загружаются, только если есть живая позиция (qty != 0)
        var hasLive = list.EnumerateArray().Any(i => KuCoinJson.ReadDecimalOrDefault(i, "currentQty") != 0m);
        if (hasLive)
        {
            // Awaited before the loop so the multiplier lookups below run after loading. Skipping
            // the load when no row is live does not change the result, because a zero currentQty
            // gives a zero amount for any multiplier and the row is dropped.
            await _contractSizes.EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        }

        //В результат попадают только позиции с ненулевым размером
        foreach (var item in list.EnumerateArray())
        {
            var contractSize = _contractSizes.GetOrDefault(KuCoinJson.ReadString(item, "symbol"));
            // FromJson returns null for a row without a symbol; the amount is currentQty times
            // contractSize, e.g. 5 contracts at 0.01 give 0.05.
            var position = KuCoinClassicFuturesPosition.FromJson(item, contractSize);

            if (position is not null && position.HasPosition)
            {
                result.Add(position);
            }
        }

        return result;
    }

    public async Task<KuCoinClassicFuturesPosition?> GetPosition(string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        var all = await GetOpenPositions(credentials, cancellationToken).ConfigureAwait(false);
        // Ordinal match, so the symbol's case must equal the exchange's; null when that symbol has
        // no nonzero position.
        return all.FirstOrDefault(p => string.Equals(p.Symbol, symbol, StringComparison.Ordinal));
    }
}

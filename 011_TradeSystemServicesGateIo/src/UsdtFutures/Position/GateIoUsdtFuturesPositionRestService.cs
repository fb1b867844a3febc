/*
 * Fetches a signed snapshot of the open USDT-futures positions and turns each array item into a
 * position whose size is scaled from contracts to base coins using the contract-size cache.
 * GetOpenPositions makes one request filtered by holding=true and returns an empty list when the
 * futures account is missing or the response is not an array. GetPosition is built on it: it takes
 * the full list and picks one contract from it. The cache is loaded only when at least one item
 * has a non-zero size.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.UsdtFutures.Position;

/// <summary>
/// Снимок USDT-фьючерсных позиций Gate.io через REST <c>GET /futures/usdt/positions</c> (подписанный).
/// Нужен streaming-сервису для стартового состояния и ресинка после исполнения.
/// Ответ — массив позиций; при отсутствии позиции символ просто отсутствует в массиве.
/// </summary>
public sealed class GateIoUsdtFuturesPositionRestService
{
    private const string PositionsPath = "/futures/usdt/positions";

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly GateIoContractSizeCache _contractSizes;
    private readonly ILogger<GateIoUsdtFuturesPositionRestService> _logger;

    public GateIoUsdtFuturesPositionRestService(
        GateIoAuthenticatedHttpService http,
        GateIoContractSizeCache contractSizes,
        ILogger<GateIoUsdtFuturesPositionRestService> logger)
    {
        _http = http;
        _contractSizes = contractSizes;
        _logger = logger;
    }

    /// <summary>
    /// Открытые позиции (фильтр <c>holding=true</c>). Если фьючерсный аккаунт не создан — пустой список.
    /// </summary>
    public async Task<IReadOnlyList<GateIoUsdtFuturesPosition>> GetOpenPositions(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Created before the request so that the missing-account branch and the non-array branch
        // both return the same empty list.
        var result = new List<GateIoUsdtFuturesPosition>();

        JsonDocument doc;
        try
        {
            doc = await _http.GetAsync(
                PositionsPath,
                new Dictionary<string, string> { ["holding"] = "true" },
                credentials,
                cancellationToken);
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // A missing futures account counts as having no positions; any other
            // GateIoApiException and any other failure reach the caller.
            return result;
        }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [GateIo] [Futures] [Position] Неожиданный ответ positions");
                return result;
            }

            // Кеш мультипликаторов подгружаем только когда есть позиция с size ≠ 0.
            var hasNonZero = doc.RootElement.EnumerateArray().Any(item =>
                GateIoJson.ReadDecimalOrDefault(item, "size") != 0m);

            // If every item has size 0, no position could survive the HasPosition check, so the
            // cache load is skipped.
            if (hasNonZero)
            {
                await _contractSizes.EnsureLoadedAsync(cancellationToken);
            }

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var contractName = GateIoJson.ReadString(item, "contract");
                // FromJson multiplies the exchange size by this value: 5 contracts with contract
                // size 0.01 give PositionAmt 0.05.
                var contractSize = _contractSizes.GetOrDefault(contractName);
                var position = GateIoUsdtFuturesPosition.FromJson(item, contractSize);
                // Drops items without a contract and any item whose size × contract size is 0,
                // including items where the looked-up contract size is 0.
                if (position is not null && position.HasPosition)
                {
                    result.Add(position);
                }
            }
        }

        return result;
    }

    public async Task<GateIoUsdtFuturesPosition> GetPosition(
        string contract,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Reuses the full request each time and matches the name exactly and case-sensitively; it
        // returns null when the contract has no open position.
        var positions = await GetOpenPositions(credentials, cancellationToken);
        return positions.FirstOrDefault(p => string.Equals(p.Symbol, contract, StringComparison.Ordinal));
    }
}

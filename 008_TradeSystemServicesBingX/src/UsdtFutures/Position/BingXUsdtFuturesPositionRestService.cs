/*
 * Fetches the open BingX USDT-M position for one symbol with a signed GET through the base class,
 * then picks the matching record from the reply list.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.UsdtFutures.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Position;

/// <summary>
/// Текущая позиция по символу через REST: GET /openApi/swap/v2/user/positions?symbol=….
/// Открытая позиция — первая запись с ненулевым <c>positionAmt</c>; её нет — null.
/// </summary>
public sealed class BingXUsdtFuturesPositionRestService : BingXAuthenticatedHttpService
{
    private const string PositionsEndpoint = "/openApi/swap/v2/user/positions";

    public BingXUsdtFuturesPositionRestService(
        HttpClient httpClient,
        ILogger<BingXUsdtFuturesPositionRestService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    protected override string MarketTypeLabel => "Swap";

    public async Task<BingXUsdtFuturesPositionDto?> GetPosition(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        var response = await GetSigned<List<BingXUsdtFuturesPositionDto>>(
            PositionsEndpoint,
            new Dictionary<string, string> { ["symbol"] = symbol },
            credentials,
            cancellationToken);

        // A record is kept only when its symbol matches case-insensitively and its positionAmt
        // parses to a nonzero number. The first such record in reply order wins. A null data list
        // or no match returns null, and when two records qualify only the first is returned.
        return response.Data?.FirstOrDefault(p =>
            string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
            decimal.TryParse(p.PositionAmt, NumberStyles.Any, CultureInfo.InvariantCulture, out var amt) &&
            amt != 0m);
    }
}

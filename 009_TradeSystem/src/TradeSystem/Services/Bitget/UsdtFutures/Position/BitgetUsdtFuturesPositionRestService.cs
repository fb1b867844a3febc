/*
 * Reads the account's positions over REST and picks out one symbol's open position. GetPosition
 * calls the inherited GetSigned with two cached strings and the caller's credentials, which
 * returns a list for all symbols. The matching then happens locally.
 */
using System.Globalization;
using System.Net.Http;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Position.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Position;

/// <summary>
/// Bitget USDT永续REST服务实现
/// </summary>
public sealed class BitgetUsdtFuturesPositionRestService : BitgetAuthenticatedHttpService
{
    /// <inheritdoc />
    protected override string MarketTypeLabel => StringCache.GetText219();

    public BitgetUsdtFuturesPositionRestService(
        HttpClient httpClient,
        ILogger<BitgetUsdtFuturesPositionRestService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer) { }

    /// <summary>
    /// 单币种持仓
    /// </summary>
    public async Task<BitgetUsdtFuturesPositionDto?> GetPosition(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // The symbol is not part of the request, so the full position list is fetched on every
        // call.
        var response = await this.GetSigned<List<BitgetUsdtFuturesPositionDto>>(
            StringCache.GetString458(),
            StringCache.GetString459(),
            credentials,
            cancellationToken).ConfigureAwait(false);

        // Returns the first entry whose symbol matches (ignoring case) and whose Total parses to
        // more than zero. A null Data, no match, a Total of "0", a negative Total or an
        // unparseable Total all give null.
        return response.Data?.FirstOrDefault(p =>
            string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
            && decimal.TryParse(p.Total, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty)
            && qty > 0m);
    }
}

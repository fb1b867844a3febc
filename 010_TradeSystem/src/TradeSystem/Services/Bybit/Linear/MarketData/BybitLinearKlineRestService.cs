/*
 * Supplies the linear category, the Bybit exchange id and the Futures market type to
 * BybitKlineRestServiceBase, and passes the HTTP client and logger through unchanged; it adds no
 * request logic of its own.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using TradeSystem.Services.Bybit.Common.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

/// <summary>
/// Provides REST access to Bybit linear perpetual candle (kline) data.
/// </summary>
public sealed class BybitLinearKlineRestService : BybitKlineRestServiceBase
{
    protected override string Category => "linear";
    public override string ExchangeId => Core.Common.ExchangeIds.Bybit;
    public override MarketType MarketType => MarketType.Futures;

    public BybitLinearKlineRestService(HttpClient httpClient, ILogger<BybitLinearKlineRestService> logger)
        : base(httpClient, logger)
    {
    }
}

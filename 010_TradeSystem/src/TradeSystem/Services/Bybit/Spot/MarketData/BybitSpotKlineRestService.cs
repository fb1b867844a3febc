/*
 * The kline loading itself is inherited from BybitKlineRestServiceBase. This class only fixes the
 * category, the exchange identifier and the Spot market type, and passes its HttpClient and logger
 * to the base constructor.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit.Common.MarketData;

namespace TradeSystem.Services.Bybit.Spot.MarketData;

/// <summary>Сервис загрузки пакетов OHLCV для Bybit Spot.</summary>
public sealed class BybitSpotKlineRestService : BybitKlineRestServiceBase
{
    protected override string Category => ConstBybitSpot.CategoryValue;

    /// <inheritdoc />
    public override string ExchangeId => ConstBybitSpot.ExchangeId;

    /// <inheritdoc />
    public override MarketType MarketType => MarketType.Spot;

    public BybitSpotKlineRestService(
        HttpClient httpClient,
        ILogger<BybitSpotKlineRestService> logger)
        : base(httpClient, logger)
    {
    }
}

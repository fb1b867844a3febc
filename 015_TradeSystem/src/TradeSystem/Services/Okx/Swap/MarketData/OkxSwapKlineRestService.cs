/*
 * Configures OkxKlineRestServiceBase for the OKX swap market by fixing the exchange id, the
 * futures market type and the swap label, and passes its HttpClient and logger to the base
 * constructor without adding other behaviour.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Common.MarketData;

namespace TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约 K 线数据 REST API 服务
/// 继承共享基类，仅提供合约专属配置。
/// </summary>
public sealed class OkxSwapKlineRestService : OkxKlineRestServiceBase
{
    public override string ExchangeId => ExchangeIds.Okx;

    public override MarketType MarketType => MarketType.Futures;

    protected override string MarketTypeLabel => OkxConstants.MarketTypeSwapLabel;

    public OkxSwapKlineRestService(
        HttpClient httpClient,
        ILogger<OkxSwapKlineRestService> logger)
        : base(httpClient, logger)
    {
    }
}

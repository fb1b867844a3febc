/*
 * Specialises BaseOkxMarketDataStreamService for OKX perpetual swaps by supplying only the swap
 * market-type label; the public and business stream coordinators and the logger go to the base
 * constructor unchanged and in that order.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Common;

namespace TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约行情数据 WebSocket 服务
/// 继承 BaseOkxMarketDataStreamService，仅提供合约差异。
/// </summary>
public sealed class OkxSwapMarketDataStreamService : BaseOkxMarketDataStreamService
{
    protected override string MarketTypeLabel => OkxConstants.MarketTypeSwapLabel;

    public OkxSwapMarketDataStreamService(
        IExchangeStreamCoordinator publicCoordinator,
        IExchangeStreamCoordinator businessCoordinator,
        ILogger<OkxSwapMarketDataStreamService> logger)
        : base(publicCoordinator, businessCoordinator, logger)
    {
    }
}

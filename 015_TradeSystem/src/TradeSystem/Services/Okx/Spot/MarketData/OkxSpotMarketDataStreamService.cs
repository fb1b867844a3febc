using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Okx.Common;

namespace TradeSystem.Services.Okx.Spot.MarketData;

/// <summary>
/// OKX 现货 WebSocket 行情推送服务,推送逻辑由 <see cref="BaseOkxMarketDataStreamService"/> 承担,
/// 本类仅提供现货市场标签。
/// </summary>
public sealed class OkxSpotMarketDataStreamService : BaseOkxMarketDataStreamService
{
    /// <inheritdoc />
    protected override string MarketTypeLabel => StringTable.GetString106();

    /// <summary>
    /// 初始化 <see cref="OkxSpotMarketDataStreamService"/> 的新实例。
    /// </summary>
    /// <param name="publicCoordinator">公有 WebSocket 多路复用协调器。</param>
    /// <param name="businessCoordinator">业务 WebSocket 多路复用协调器。</param>
    /// <param name="logger">日志记录器。</param>
    public OkxSpotMarketDataStreamService(
        IExchangeStreamCoordinator publicCoordinator,
        IExchangeStreamCoordinator businessCoordinator,
        ILogger<OkxSpotMarketDataStreamService> logger)
        : base(publicCoordinator, businessCoordinator, logger)
    {
    }
}

using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

/// <summary>
/// Bybit 거래소용 TickerStreamService 팩토리.
/// 마켓 타입별로 적절한 TickerStreamService를 반환합니다.
/// </summary>
public sealed class BybitTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    /// <summary>
    /// 지원하는 거래소 ID.
    /// </summary>
    public const string ExchangeId = "Bybit";

    private readonly ITickerStreamService _spotService; // Bybit Spot 전용 서비스
    private readonly ITickerStreamService _linearService; // Bybit Linear 전용 서비스

    /// <summary>
    /// BybitTickerStreamServiceFactory를 생성합니다.
    /// </summary>
    /// <param name="spotService">Spot TickerStreamService</param>
    /// <param name="linearService">Linear TickerStreamService</param>
    public BybitTickerStreamServiceFactory(ITickerStreamService spotService, ITickerStreamService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    /// <summary>
    /// 지정된 거래소 및 마켓 타입에 대한 TickerStreamService를 반환합니다.
    /// </summary>
    /// <param name="exchangeId">거래소 ID.</param>
    /// <param name="marketType">마켓 타입.</param>
    /// <returns>해당하는 TickerStreamService, 지원하지 않으면 null.</returns>
    public ITickerStreamService GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive match; any other exchange returns null.
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
            return null;
        // Only Spot and Linear are mapped; any other MarketType returns null.
        switch (marketType)
        {
            case MarketType.Spot:
                return _spotService;
            case MarketType.Futures:
                return _linearService;
            default:
                return null;
        }
    }
}

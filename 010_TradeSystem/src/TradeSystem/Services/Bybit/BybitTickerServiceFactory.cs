using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

/// <summary>
/// Bybit 거래소용 TickerService 팩토리.
/// 마켓 타입별로 적절한 TickerService를 반환합니다.
/// </summary>
public sealed class BybitTickerServiceFactory : ITickerServiceFactory
{
    /// <summary>
    /// 지원하는 거래소 ID.
    /// </summary>
    public const string ExchangeId = "Bybit";

    private readonly ITickerService _spotService; // Bybit Spot 전용 서비스
    private readonly ITickerService _linearService; // Bybit Linear 전용 서비스

    /// <summary>
    /// BybitTickerServiceFactory를 생성합니다.
    /// </summary>
    /// <param name="spotService">Spot TickerService</param>
    /// <param name="linearService">Linear TickerService</param>
    public BybitTickerServiceFactory(ITickerService spotService, ITickerService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    /// <summary>
    /// 지정된 거래소 및 마켓 타입에 대한 TickerService를 반환합니다.
    /// </summary>
    /// <param name="exchangeId">거래소 ID.</param>
    /// <param name="marketType">마켓 타입.</param>
    /// <returns>해당하는 TickerService, 지원하지 않으면 null.</returns>
    public ITickerService GetService(string exchangeId, MarketType marketType)
    {
        // Compared case-insensitively, so "bybit" matches. Any other exchange returns null rather
        // than throwing.
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
            return null;
        // Spot and Linear are the only mapped types; every other MarketType returns null.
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

    /// <summary>
    /// 지원하는 거래소 목록을 반환합니다.
    /// </summary>
    /// <returns>지원하는 거래소 ID 목록.</returns>
    public IReadOnlyList<string> GetSupportedExchanges()
    {
        // Returns a new one-element array on each call.
        return new[] { ExchangeId };
    }

    /// <summary>
    /// 지정된 거래소에 대해 지원하는 마켓 타입 목록을 반환합니다.
    /// </summary>
    /// <param name="exchangeId">거래소 ID.</param>
    /// <returns>지원하는 마켓 타입 목록.</returns>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();
        // Must stay in step with the cases handled in GetService.
        return new[] { MarketType.Spot,
        MarketType.Futures};
    }
}

using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX 行情服务工厂
///
/// - 只负责根据 exchangeId + marketType 返回对应的 OKX ITickerStreamService
/// </summary>
public sealed class OkxTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    /// <summary>
    /// OKX SPOT 服务实例
    /// </summary>
    private readonly ITickerStreamService spotService;

    /// <summary>
    /// OKX SWAP 服务实例
    /// </summary>
    private readonly ITickerStreamService swapService;

    /// <summary>
    /// 交易所标识
    /// </summary>
    public const string ExchangeId = "OKX";

    public OkxTickerStreamServiceFactory(
        ITickerStreamService spotService,
        ITickerStreamService swapService)
    {
        this.spotService = spotService;
        this.swapService = swapService;
    }

    /// <summary>
    /// 获取 OKX 行情服务实例
    /// </summary>
    /// <param name="exchangeId">交易所标识（必须为 "OKX"）</param>
    /// <param name="marketType">市场类型</param>
    /// <returns>对应市场类型的行情服务实例，交易所不匹配时返回 null</returns>
    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is matched case-insensitively, so "okx" and "OKX" both resolve. Any
        // other id yields null before the market type is checked.
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only Spot and Swap are mapped. Every other market type returns null, so callers must
        // handle a missing service.
        return marketType switch
        {
            MarketType.Spot => spotService,
            MarketType.Futures => swapService,
            _ => null
        };
    }
}

using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx;

/// <summary>
/// OKX 历史成交服务工厂
///
/// - 根据市场类型返回对应的历史成交服务实例
/// - GetAvailableServices() 返回所有已注册的市场类型服务实例
/// </summary>
public sealed class OkxUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    /// <summary>
    /// OKX SPOT 历史成交服务实例
    /// </summary>
    private readonly IUserTradeHistoryService spotService;

    /// <summary>
    /// OKX SWAP 历史成交服务实例
    /// </summary>
    private readonly IUserTradeHistoryService swapService;

    public OkxUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spotService,
        IUserTradeHistoryService swapService)
    {
        this.spotService = spotService;
        this.swapService = swapService;
    }

    /// <summary>
    /// 获取 OKX 历史成交服务实例
    /// </summary>
    /// <param name="marketType">市场类型</param>
    /// <returns>对应市场类型的历史成交服务实例，市场类型不支持时返回 null</returns>
    public IUserTradeHistoryService? GetService(MarketType marketType)
    {
        // Spot and Swap map to the injected instances. Any other market type returns null rather
        // than throwing.
        return marketType switch
        {
            MarketType.Spot => spotService,
            MarketType.Futures => swapService,
            _ => null
        };
    }

    /// <summary>
    /// 获取所有已注册的历史成交服务实例
    ///
    /// - 返回 spotService + swapService 组成的集合
    /// </summary>
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
    {
        // Always two entries in fixed order, spot then swap. Each call builds a new array, so
        // callers cannot change the factory's fields through it.
        return new[] { spotService, swapService };
    }
}

/*
 * Fetches closed profit and loss records for one market type through a service that the factory
 * picks. It can also list the market types that the factory's services report. A missing service
 * yields an empty list instead of an error, while an exception from the service call is logged and
 * rethrown.
 */
using TradeSystem.Abstractions.Position;
using TradeSystem.Core.Common;
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.Position;

/// <summary>
/// 获取已平仓盈亏用例
/// </summary>
public sealed class GetClosedPnlUseCase
{
    private readonly IClosedPnlServiceFactory _factory;
    private readonly ILogger<GetClosedPnlUseCase> _logger;

    /// <summary>
    /// 创建已平仓盈亏查询用例。
    /// </summary>
    /// <param name="factory">已平仓盈亏服务工厂。</param>
    /// <param name="logger">日志器。</param>
    public GetClosedPnlUseCase(IClosedPnlServiceFactory factory, ILogger<GetClosedPnlUseCase> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    /// <summary>
    /// 获取已平仓盈亏
    /// </summary>
    /// <param name="marketType">市场类型 <see cref="MarketType"/></param>
    /// <param name="symbol">交易对（可选）</param>
    /// <param name="startTime">开始时间戳（毫秒）</param>
    /// <param name="endTime">结束时间戳（毫秒）</param>
    /// <param name="limit">返回数量（默认50）</param>
    /// <returns>已平仓盈亏列表</returns>
    public async Task<IReadOnlyList<IClosedPnl>> Execute(
        MarketType marketType,
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 50)
    {
        _logger.LogInformation(
            "开始获取已平仓盈亏: marketType={MarketType}, symbol={Symbol}, limit={Limit}",
            marketType, symbol ?? "全部", limit);

        // The service is chosen by market type alone. Symbol, time range and limit go to it
        // unchanged, so the service decides how null values are read.
        var service = _factory.GetService(marketType);
        if (service == null)
        {
            _logger.LogWarning(
                "未找到支持市场类型的已平仓盈亏服务: marketType={MarketType}",
                marketType);
            // An unsupported market type and a query with no matches both come back as an empty
            // list.
            return Array.Empty<IClosedPnl>();
        }

        try
        {
            var result = await service.GetClosedPnl(symbol, startTime, endTime, limit);
            _logger.LogInformation(
                "成功获取已平仓盈亏: count={Count}, marketType={MarketType}",
                result.Count, marketType);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "获取已平仓盈亏失败: marketType={MarketType}",
                marketType);
            // A bare throw rethrows after logging and keeps the original stack trace for the
            // caller.
            throw;
        }
    }

    /// <summary>
    /// 获取所有支持的市场类型
    /// </summary>
    public IReadOnlyList<MarketType> GetAvailableMarketTypes()
    {
        // Each available service contributes its MarketType, so two services reporting the same
        // type give a duplicate. A new list is built on every call.
        return _factory.GetAvailableServices().Select(s => s.MarketType).ToList();
    }
}

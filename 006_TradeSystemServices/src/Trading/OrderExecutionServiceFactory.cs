/*
 * Keeps a thread-safe registry of order execution services keyed by exchange id and market type.
 * Register adds each service once under the pair its own properties report, and GetService and
 * IsSupported look services up by that same pair, so a service must be registered before callers
 * can find it.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Trading;

public sealed class OrderExecutionServiceFactory : IOrderExecutionServiceFactory
{
    // 已注册的服务字典，键为 (ExchangeId, MarketType)
    private readonly ConcurrentDictionary<(string, MarketType), IOrderExecutionService> _services = new();
    private readonly ILogger<OrderExecutionServiceFactory> _logger;

    public OrderExecutionServiceFactory(ILogger<OrderExecutionServiceFactory> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 获取订单执行服务
    /// </summary>
    /// <param name="exchangeId">交易所ID</param>
    /// <param name="marketType">市场类型</param>
    /// <returns>订单执行服务，如果不支持则返回null</returns>
    public IOrderExecutionService? GetService(string exchangeId, MarketType marketType)
    {
        var key = (exchangeId, marketType);

        if (_services.TryGetValue(key, out var service))
        {
            return service;
        }

        // A miss logs a warning on every call and returns null, so callers must handle null rather
        // than an exception.
        _logger.LogWarning("Unsupported exchange/market combination: {Exchange}/{Market}", exchangeId, marketType);
        return null;
    }

    /// <summary>
    /// 注册订单执行服务
    /// </summary>
    /// <param name="service">订单执行服务实例</param>
    public void Register(IOrderExecutionService service)
    {
        var key = (service.ExchangeId, service.MarketType);

        // TryAdd keeps the first service registered for a pair. A later service with the same ids
        // is only logged and never replaces it.
        if (_services.TryAdd(key, service))
        {
            _logger.LogInformation("OrderExecutionService registered: {Exchange}/{Market}", service.ExchangeId, service.MarketType);
        }
        else
        {
            _logger.LogWarning("OrderExecutionService already registered: {Exchange}/{Market}", service.ExchangeId, service.MarketType);
        }
    }

    /// <summary>
    /// 检查是否支持指定交易所和市场类型
    /// </summary>
    /// <param name="exchangeId">交易所ID</param>
    /// <param name="marketType">市场类型</param>
    /// <returns>是否支持</returns>
    public bool IsSupported(string exchangeId, MarketType marketType)
    {
        return _services.ContainsKey((exchangeId, marketType));
    }
}

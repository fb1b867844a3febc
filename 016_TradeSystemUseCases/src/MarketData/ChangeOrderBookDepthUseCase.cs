/*
 * Forwards a request to change the order book depth of one instrument to the market data stream
 * service that the factory picks by the instrument's exchange and market type. When no service
 * matches, it logs a warning and does nothing.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Common;
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.MarketData;

/// <summary>
/// 切换订单簿深度用例.
/// </summary>
public sealed class ChangeOrderBookDepthUseCase
{
    private readonly IMarketDataStreamServiceFactory _serviceFactory;
    private readonly ILogger<ChangeOrderBookDepthUseCase> _logger;

    /// <summary>
    /// 创建切换订单簿深度用例.
    /// </summary>
    /// <param name="serviceFactory">市场数据服务工厂.</param>
    /// <param name="logger">日志器.</param>
    public ChangeOrderBookDepthUseCase(
        IMarketDataStreamServiceFactory serviceFactory,
        ILogger<ChangeOrderBookDepthUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _logger = logger;
    }

    /// <summary>
    /// 执行深度切换.
    /// </summary>
    /// <param name="instrument">合约.</param>
    /// <param name="mode">深度模式.</param>
    public void Execute(Instrument instrument, OrderBookDepthMode mode)
    {
        // The lookup uses only ExchangeId and MarketType. Symbol is handed on to the service in
        // the call below.
        var service = _serviceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (service == null)
        {
            _logger.LogWarning(
                "无法切换订单簿深度，未找到服务 - 交易所={Exchange}, 市场类型={MarketType}",
                instrument.ExchangeId, instrument.MarketType);
            // The caller gets no return value or exception here, so the warning log is the only
            // trace of a missed change.
            return;
        }

        service.SetOrderBookDepth(instrument.Symbol, mode);
        // Logged as requested because the mode is only handed to the service; nothing here waits
        // for the change to take effect.
        _logger.LogInformation("已请求切换订单簿深度: 模式={Mode}, 合约={DisplayName}", mode, instrument.DisplayName);
    }
}

/*
 * Creates trade chart render sessions from the renderer factory and converts market trades into
 * the render layer's tick type. The use case keeps no state between calls. Each session it returns
 * owns the renderer and context that the factory produced, and the caller fills that session with
 * ticks built by ToRenderTick.
 */
using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades;
using Render.Abstractions.Trades.Models;
using AbstractionTradeSide = TradeSystem.Core.Market.TradeSide;
using RenderTradeSide = Render.Abstractions.Trades.Models.TradeSide;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Market;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// 渲染成交点图的用例.
/// </summary>
public sealed class RenderTradesUseCase
{
    private readonly ITradesRenderFactory _renderFactory;
    private readonly ILogger<RenderTradesUseCase> _logger;

    /// <summary>
    /// 创建成交点图渲染用例.
    /// </summary>
    /// <param name="renderFactory">点图渲染器工厂.</param>
    /// <param name="logger">日志器.</param>
    public RenderTradesUseCase(
        ITradesRenderFactory renderFactory,
        ILogger<RenderTradesUseCase> logger)
    {
        _renderFactory = renderFactory;
        _logger = logger;
    }

    /// <summary>
    /// 创建渲染会话.
    /// </summary>
    /// <returns>渲染会话.</returns>
    public TradesRenderSession CreateRenderSession()
    {
        _logger.LogDebug("创建成交点图渲染会话");

        // The factory returns the renderer and its context as a pair, and the session disposes
        // both when it is disposed.
        var (renderer, context) = _renderFactory.CreateRenderer();

        return new TradesRenderSession(renderer, context);
    }

    /// <summary>
    /// 将成交转换为渲染成交.
    /// </summary>
    /// <param name="trade">成交信息.</param>
    /// <returns>渲染成交.</returns>
    public TradeRenderTick ToRenderTick(Trade trade)
    {
        // Only Buy maps to Buy. Every other side value becomes Sell.
        var side = trade.Side == AbstractionTradeSide.Buy
            ? RenderTradeSide.Buy
            : RenderTradeSide.Sell;

        // Price and Quantity are unwrapped to their Value, and the tick takes its id from
        // AggregateTradeId.
        return new TradeRenderTick(
            tradeId: trade.AggregateTradeId,
            price: trade.Price.Value,
            quantity: trade.Quantity.Value,
            side: side,
            tradeTime: trade.TradeTime);
    }
}

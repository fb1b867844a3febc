namespace TradeSystem.UseCases.MarketData;

/// <summary>
/// 市场数据用例集合.
/// </summary>
public sealed class MarketDataUseCases
{
    /// <summary>
    /// 订阅成交流用例.
    /// </summary>
    public SubscribeToTradesUseCase SubscribeToTrades { get; }

    /// <summary>
    /// 订阅订单簿流用例.
    /// </summary>
    public SubscribeToOrderBookUseCase SubscribeToOrderBook { get; }

    /// <summary>
    /// 切换订单簿深度用例.
    /// </summary>
    public ChangeOrderBookDepthUseCase ChangeOrderBookDepth { get; }

    /// <summary>
    /// 创建市场数据用例集合.
    /// </summary>
    /// <param name="subscribeToTrades">成交流订阅用例.</param>
    /// <param name="subscribeToOrderBook">订单簿流订阅用例.</param>
    /// <param name="changeOrderBookDepth">订单簿深度切换用例.</param>
    public MarketDataUseCases(
        SubscribeToTradesUseCase subscribeToTrades,
        SubscribeToOrderBookUseCase subscribeToOrderBook,
        ChangeOrderBookDepthUseCase changeOrderBookDepth)
    {
        // The collection only groups the market data use cases for injection as one dependency; it
        // adds no behaviour of its own.
        SubscribeToTrades = subscribeToTrades;
        SubscribeToOrderBook = subscribeToOrderBook;
        ChangeOrderBookDepth = changeOrderBookDepth;
    }
}

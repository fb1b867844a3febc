namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// 渲染用例集合.
/// </summary>
public sealed class RenderUseCases
{
    /// <summary>
    /// 渲染订单簿用例.
    /// </summary>
    public RenderOrderBookUseCase OrderBook { get; }

    /// <summary>
    /// 渲染成交点图用例.
    /// </summary>
    public RenderTradesUseCase Trades { get; }

    /// <summary>
    /// 渲染 PnL 图用例.
    /// </summary>
    public RenderPnlUseCase Pnl { get; }

    /// <summary>
    /// 渲染 Cluster 图用例.
    /// </summary>
    public RenderClustersUseCase Clusters { get; }

    /// <summary>
    /// 创建渲染用例集合.
    /// </summary>
    /// <param name="orderBook">订单簿渲染用例.</param>
    /// <param name="trades">成交点图渲染用例.</param>
    /// <param name="pnl">PnL 图渲染用例.</param>
    /// <param name="clusters">Cluster 图渲染用例.</param>
    public RenderUseCases(
        RenderOrderBookUseCase orderBook,
        RenderTradesUseCase trades,
        RenderPnlUseCase pnl,
        RenderClustersUseCase clusters)
    {
        // The collection only groups the four render use cases so they can be passed as one
        // dependency; it adds no behaviour of its own.
        OrderBook = orderBook;
        Trades = trades;
        Pnl = pnl;
        Clusters = clusters;
    }
}

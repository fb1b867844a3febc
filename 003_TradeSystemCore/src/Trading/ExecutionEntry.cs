namespace TradeSystem.Core.Trading;

/// <summary>
/// 已执行物理单的快照记录（内存态）
/// </summary>
/// <param name="Price">执行价格。</param>
/// <param name="NetQuantityLots">基础资产净数量；带方向。</param>
/// <param name="NetQuantityQuote">计价资产净金额；带方向。</param>
/// <param name="IsQuoteMode">是否按计价金额计量；true=以计价资产为主维度，false=以基础资产为主维度。</param>
/// <param name="Sequence">执行排序号；数值越小越旧。</param>
public readonly struct ExecutionEntry
{
    /// <summary>
    /// 执行价格
    /// </summary>
    public decimal Price { get; }
    /// <summary>
    /// 基础资产净数量（带方向）
    /// </summary>
    public decimal NetQuantityLots { get; }
    /// <summary>
    /// 计价资产净金额（带方向）
    /// </summary>
    public decimal NetQuantityQuote { get; }
    /// <summary>
    /// 是否按计价金额计量
    /// </summary>
    public bool IsQuoteMode { get; }
    /// <summary>
    /// 排序号
    /// </summary>
    public long Sequence { get; }

    /// <summary>
    /// Sequence defaults to 0, so entries built without it all tie as the oldest.
    /// </summary>
    public ExecutionEntry(decimal price, decimal netQuantityLots, decimal netQuantityQuote, bool isQuoteMode, long sequence = 0)
    {
        Price = price;
        // Both net quantities are stored exactly as given. Nothing checks that they agree in sign
        // with each other or with Price.
        NetQuantityLots = netQuantityLots;
        NetQuantityQuote = netQuantityQuote;
        IsQuoteMode = isQuoteMode;
        Sequence = sequence;
    }
}

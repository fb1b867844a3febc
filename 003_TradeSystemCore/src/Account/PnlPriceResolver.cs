namespace TradeSystem.Core.Account;

/// <summary>
/// 退出方向价格解析。
///
/// <para>当交易通道未回填退出价（为 null 或 0）时，直接用它计算盈亏会得出
/// 100% 亏损的假信号。本方法把无效的 raw 价回退到同 (symbol, Side) 的 entry 均价，
/// 使盈亏为 0（中性）。</para>
///
/// <para>纯静态无状态；线程安全。</para>
/// </summary>
public static class PnlPriceResolver
{
    /// <summary>
    /// 解析退出方向的有效价格。
    /// </summary>
    /// <param name="rawPrice">平台侧回填的退出价，缺失时为 null。</param>
    /// <param name="entryPrice">该 (symbol, Side) 当前持仓均价。</param>
    /// <returns>如果 rawPrice 有效（&gt; 0）返回 raw；否则返回 entryPrice。</returns>
    public static decimal Resolve(decimal? rawPrice, decimal entryPrice)
    {
        // A price of 0, a negative price or null all fall back to entryPrice. Example: raw null,
        // entry 100 gives 100, so PnL is zero; raw 105 gives 105.
        return (rawPrice.HasValue && rawPrice.Value > 0m) ? rawPrice.Value : entryPrice;
    }
}

using System;
using System.Collections.Generic;

namespace TradeSystem.Core.Account;

/// <summary>
/// Only CanTrade and Balances must be implemented. The other members have defaults, so null here
/// means the value is unknown, not zero.
/// </summary>
public interface IAccountInfo
{
    /// <summary>
    /// 是否允许交易
    /// </summary>
    bool CanTrade { get; }

    /// <summary>
    /// 余额列表
    /// </summary>
    IReadOnlyList<IBalance> Balances { get; }

    /// <summary>
    /// 挂单手续费率（0.0004 = 0.04%）。null = 交易所未返回此字段。
    /// </summary>
    /// <remarks>
    /// 作为接口默认成员，未覆写的实现类自动返回 null。
    /// </remarks>
    decimal? MakerCommissionRate => null;

    /// <summary>
    /// 吃单手续费率。同上。
    /// </summary>
    decimal? TakerCommissionRate => null;

    /// <summary>
    /// 手续费等级（交易所自定义整数）。
    /// </summary>
    int? FeeTier => null;

    /// <summary>
    /// 总钱包余额（USDT 等基础资产合计）。
    /// </summary>
    /// <remarks>
    /// 未实现交易所返回 null。
    /// </remarks>
    decimal? TotalWalletBalance => null;

    /// <summary>
    /// 总未实现盈亏（USDT 等基础资产合计，含当前持仓的浮动盈亏）。
    /// </summary>
    decimal? TotalUnrealizedProfit => null;

    /// <summary>
    /// 可用保证金（UI "可用余额"）。
    /// </summary>
    decimal? AvailableBalance => null;

    /// <summary>
    /// 总保证金余额。
    /// </summary>
    decimal? TotalMarginBalance => null;

    /// <summary>
    /// 合约账户持仓快照。默认为空列表。
    /// </summary>
    IReadOnlyList<IPosition> Positions => Array.Empty<IPosition>();
}

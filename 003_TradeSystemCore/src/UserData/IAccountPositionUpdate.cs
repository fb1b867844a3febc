using TradeSystem.Core.Account;

namespace TradeSystem.Core.UserData;

/// <summary>
/// 账户/仓位更新数据接口
/// 💡 统一封装交易所账户和仓位的实时状态同步数据
/// 
/// 币安映射：
///   - Spot/Margin: outboundAccountPosition (event type: "outboundAccountPosition")
///   - USDT-M Futures: ACCOUNT_UPDATE (reason: ORDER / FUNDING_FEE / WITHDRAW / ADJUSTMENT 等)
/// 
/// 设计原则：
///   - 现货版本：只包含 Balances，Positions 默认为空
///   - Futures 版本：同时包含 Balances 和 Positions
///     Futures Balances 不包含 "locked" 字段（挂单冻结保证金通过 Position 的 InitialMargin 体现）
/// </summary>
public interface IAccountPositionUpdate : IUserDataEvent
{
    #region 账户状态属性（来自交易所）

    /// <summary>最近账户变更时间（交易所服务器时间，毫秒）
    /// 💡 币安映射：
    ///   - Spot/Margin: lastAccountUpdateTime
    ///   - Futures: T (事件推送时间)
    /// 用于：风控校验基准时间 / 交易流水核对
    /// </summary>
    long LastAccountUpdateTime { get; }

    /// <summary>账户余额变动列表（一次推送可能包含多个资产的变更）
    /// 💡 币安映射：
    ///   - Spot/Margin: B[] 数组中的每个元素
    ///   - Futures: a.B[] 数组中的每个元素
    /// 
    /// Futures 版中的 Balance 字段说明：
    ///   - Symbol: 资产名称（如 "USDT", "BTC"）
    ///   - AvailableBalance: 可用金额（walletBalance - unrealPnl - initialMargin for that asset）
    ///   - LockedBalance: Futures 无此字段（统一挂单冻结保证金到 Position）
    ///   - WalletBalance: 钱包余额（不含未实现盈亏）
    ///   - TotalBalance: 总资产（= walletBalance + sum of all positions' unrealPnl for that asset）
    /// </summary>
    IReadOnlyList<IBalance> Balances { get; }
    #endregion

    #region 账户状态扩展（默认实现，Futures 覆盖）

    /// <summary>仓位变动列表（仅合约有效）
    /// 💡 币安映射：a.P[] 数组中的每个元素（USDT-M Futures）
    /// Spot/Margin 中此属性返回空列表（interface default 默认值）
    /// 
    /// 注意：Futures 账户推送中，Positions 是账户状态（不是成交历史），
    /// 每次推送包含当前所有活跃仓位的快照。
    /// </summary>
    IReadOnlyList<IPosition> Positions => Array.Empty<IPosition>();

    /// <summary>事件更新触发原因（仅合约有效）
    /// 💡 币安映射：a.m 字段（USDT-M Futures）
    /// 可以是标准值：ORDER/DEPOSIT/WITHDRAW/FUNDING_FEE/ADJUSTMENT 等
    /// Spot/Margin 中此属性返回 null
    /// </summary>
    string? UpdateReason => null;
    #endregion
}

namespace TradeSystem.Core.UserData;

/// <summary>
/// 订单执行回报接口
/// 💡 聚合币安现货与合约的订单执行事件
/// 
/// 字段规范：命名尽量与 Binance 保持一致，无需转换直接映射。
/// 挂单、成交、取消、拒绝均通过 ExecutionType 区分。
/// 币安映射：
///   - Spot: e == "executionReport"
///   - Futures: e == "ORDER_TRADE_UPDATE"（字段名为 s/c/S/o/f/q/p/...）
/// </summary>
public interface IExecutionReport : IUserDataEvent
{
    #region 字段规范属性（与 Binance 命名一致）

    /// <summary>交易对符号（如 "BTCUSDT"）
    /// 💡 币安映射：executionReport.s / order.s
    /// </summary>
    string Symbol { get; }

    /// <summary>用户自定义订单 ID（唯一标识订单）
    /// 💡 币安映射：executionReport.c / order.c
    /// </summary>
    string ClientOrderId { get; }

    /// <summary>订单方向（买入 / 卖出）
    /// 💡 币安映射：executionReport.S / order.S
    /// </summary>
    OrderSide Side { get; }

    /// <summary>订单类型
    /// 💡 币安映射：executionReport.o / order.o
    /// </summary>
    OrderType OrderType { get; }

    /// <summary>订单有效期类型
    /// 💡 币安映射：executionReport.f / order.f
    /// </summary>
    TimeInForce TimeInForce { get; }

    /// <summary>订单原始数量
    /// 💡 币安映射：executionReport.q / order.q
    /// </summary>
    decimal OriginalQuantity { get; }

    /// <summary>订单价格
    /// 💡 币安映射：executionReport.p / order.p
    /// </summary>
    decimal Price { get; }

    /// <summary>止损价格（0 表示无止损）
    /// 💡 币安映射：executionReport.P / order.sp
    /// </summary>
    decimal StopPrice { get; }

    /// <summary>冰山订单显示数量（0 表示非冰山单）
    /// 💡 币安映射：executionReport.F / order.F
    /// </summary>
    decimal IcebergQuantity { get; }

    /// <summary>订单列表 ID（OCO 关联订单组，-1 表示非 OCO）
    /// 💡 币安映射：executionReport.g / order.g
    /// </summary>
    long OrderListId { get; }

    /// <summary>原始客户端订单 ID（撤单场景下为原始订单的 ID）
    /// 💡 币安映射：executionReport.C / order.C（撤单时有值，新单时为 ""）
    /// </summary>
    string OriginalClientOrderId { get; }

    /// <summary>事件执行类型（New=挂单/Trade=成交/Canceled=取消/Rejected=拒绝 等）
    /// 💡 币安映射：executionReport.x / order.x
    /// </summary>
    ExecutionType ExecutionType { get; }

    /// <summary>当前订单状态
    /// 💡 币安映射：executionReport.X / order.X
    /// </summary>
    OrderStatus OrderStatus { get; }

    /// <summary>拒绝原因（为空表示成功）
    /// 💡 币安映射：executionReport.r / order.r
    /// 币安常见值: INSUFFICIENT_BALANCE, INVALID_PRICE, INVALID_QUANTITY, UNKNOWN_ORDER_COMPOSITION 等
    /// </summary>
    string RejectReason { get; }

    /// <summary>交易所订单 ID（单调递增）
    /// 💡 币安映射：executionReport.i / order.i
    /// </summary>
    long OrderId { get; }

    /// <summary>本次成交数量（最近一次成交）
    /// 💡 币安映射：executionReport.l / order.l
    /// </summary>
    decimal LastExecutedQuantity { get; }

    /// <summary>累计成交数量
    /// 💡 币安映射：executionReport.z / order.z
    /// </summary>
    decimal CumulativeFilledQuantity { get; }

    /// <summary>本次成交价格（最近一次成交）
    /// 💡 币安映射：executionReport.L / order.L
    /// </summary>
    decimal LastExecutedPrice { get; }

    /// <summary>佣金金额（最近一次成交）
    /// 💡 币安映射：executionReport.n / order.n
    /// </summary>
    decimal CommissionAmount { get; }

    /// <summary>佣金资产类型（如 "BNB", "USDT"）
    /// 💡 币安映射：executionReport.N / order.N
    /// </summary>
    string CommissionAsset { get; }

    /// <summary>交易时间（毫秒）
    /// 💡 币安映射：executionReport.T / order.T
    /// </summary>
    long TransactionTime { get; }

    /// <summary>最近一笔成交的 Trade ID（-1 表示无成交）
    /// 💡 币安映射：executionReport.t / order.t
    /// </summary>
    long TradeId { get; }

    /// <summary>订单是否在订单簿上（true=已挂单等待成交）
    /// 💡 币安映射：executionReport.w / order.w
    /// </summary>
    bool IsOnBook { get; }

    /// <summary>本次成交是否作为 Maker 成交（true=挂单被吃，false=主动吃单）
    /// 💡 币安映射：executionReport.m / order.m
    /// </summary>
    bool IsMaker { get; }

    /// <summary>订单创建时间（毫秒，每次推送此时间不变）
    /// 💡 币安映射：executionReport.O / order.O
    /// </summary>
    long OrderCreationTime { get; }

    /// <summary>累计成交价值（quote asset 的累计金额）
    /// 💡 币安映射：executionReport.Z / order.Z
    /// </summary>
    decimal CumulativeQuoteQuantity { get; }

    /// <summary>本次成交的 quote asset 数量（最近一次成交价值）
    /// 💡 币安映射：executionReport.Y / order.Y
    /// </summary>
    decimal LastQuoteQuantity { get; }

    /// <summary>报价订单数量（市价按金额下单时使用）
    /// 💡 币安映射：executionReport.Q / order.Q
    /// </summary>
    decimal QuoteOrderQuantity { get; }

    /// <summary>自成交预防模式
    /// 💡 币安映射：executionReport.V / order.V
    /// 币安常见值: NONE, EXPIRE_TAKER, EXPIRE_MAKER, EXPIRE_BOTH, DECREMENT
    /// </summary>
    SelfTradePreventionMode SelfTradePreventionMode { get; }

    /// <summary>工作时间（Iceberg 拆单相关，可选）
    /// 💡 币安映射：executionReport.W / order.W
    /// </summary>
    long? WorkingTime { get; }

    /// <summary>追踪通知阈值（追踪止损/止盈相关，可选）
    /// 💡 币安映射：executionReport.d / order.d
    /// </summary>
    int? TrailingDelta { get; }

    /// <summary>追踪通知时间（追踪止损/止盈相关，可选）
    /// 💡 币安映射：executionReport.D / order.D
    /// </summary>
    long? TrailingTime { get; }

    /// <summary>策略订单 ID（可选，Futures 策略订单）
    /// 💡 币安映射：executionReport.j / order.si
    /// </summary>
    long? StrategyId { get; }

    /// <summary>策略订单类型（可选）
    /// 💡 币安映射：executionReport.J / order.st
    /// </summary>
    int? StrategyType { get; }

    /// <summary>被 STP 拦截的匹配 ID
    /// 💡 币安映射：executionReport.v / order.pM
    /// </summary>
    long? PreventedMatchId { get; }

    /// <summary>被 STP 拦截的数量
    /// 💡 币安映射：executionReport.A / order.pQ
    /// </summary>
    decimal? PreventedQuantity { get; }

    /// <summary>被 STP 拦截的本次单元数量
    /// 💡 币安映射：executionReport.B / order.pL
    /// </summary>
    decimal? LastPreventedQuantity { get; }

    /// <summary>交易组 ID（可选，Futures 分组成交）
    /// 💡 币安映射：executionReport.u / order.gT
    /// </summary>
    long? TradeGroupId { get; }

    /// <summary>反方向订单 ID（可选）
    /// 💡 币安映射：executionReport.U / order.cO
    /// </summary>
    long? CounterOrderId { get; }

    /// <summary>反方向交易对（可选）
    /// 💡 币安映射：executionReport.Cs / order.ps
    /// </summary>
    string? CounterSymbol { get; }

    /// <summary>被 STP 拦截的执行数量（可选，Futures 特有）
    /// 💡 币安映射：executionReport.pm / order.pm
    /// </summary>
    decimal? PreventedExecutionQuantity { get; }

    /// <summary>被 STP 拦截的执行价格（可选，Futures 特有）
    /// 💡 币安映射：executionReport.pp
    /// </summary>
    decimal? PreventedExecutionPrice { get; }

    /// <summary>被 STP 拦截的执行 quote 数量（可选，Futures 特有）
    /// 💡 币安映射：executionReport.pk
    /// </summary>
    decimal? PreventedExecutionQuoteQty { get; }

    /// <summary>撮合类型（如 NONE, LIMIT_ORDER, ENTRY_ORDER 等，可选）
    /// 💡 币安映射：executionReport.b / order.m
    /// </summary>
    string? MatchType { get; }

    /// <summary>成交 ID（可选）
    /// 💡 币安映射：executionReport.Am / order.L
    /// </summary>
    long? AllocationId { get; }

    /// <summary>工作交易所（可选）
    /// 💡 币安映射：executionReport.wt / order.wt
    /// </summary>
    string? WorkingFloor { get; }

    /// <summary>是否使用 SOR 订单（可选）
    /// 💡 币安映射：executionReport.uS / order.uS
    /// </summary>
    bool? UsedSor { get; }
    #endregion

    #region 扩展属性（默认实现，各交易所回报可覆盖）

    /// <summary>交易所标识（默认值由接口提供）
    /// </summary>
    string ExchangeId => "DEFAULT_EXCHANGE";

    /// <summary>本次成交的已实现盈亏（仅合约有效，默认 null）
    /// </summary>
    decimal? RealizedPnl => null;

    /// <summary>本次成交的平仓数量（仅合约有效，默认 null）
    /// </summary>
    decimal? ClosedSize => null;

    /// <summary>True when the report is a fill of its own, not a repeat of a fill already reported
    /// (default true; only some exchanges report fills twice)
    /// </summary>
    bool IsStandaloneFill => true;

    #endregion
}

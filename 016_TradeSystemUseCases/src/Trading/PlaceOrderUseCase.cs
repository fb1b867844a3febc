/*
 * Turns limit and market order requests into OrderIntent values, publishes them through the
 * trading intent service and lets callers subscribe to execution results. PlaceLimit validates its
 * input, records a provisional store entry under a generated client id and a negative temporary
 * id, then builds the intent with that same client id, removing the entry again if building fails.
 * PlaceMarket takes its price from the opposite side of the book and publishes without touching
 * the store. A true return means only that the intent was published; outcomes arrive through
 * SubscribeToResults.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// 发送订单用例
/// 统一的下单流程入口，所有下单请求都通过此用例进行，确保流程一致性
/// </summary>
public sealed class PlaceOrderUseCase
{
    private readonly ITradingIntentService _tradingIntentService;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILogger<PlaceOrderUseCase> _logger;
    // 使用 -1, -2... 作为负数序列，与 pending 订单形成统一命名空间，避免碰撞
    private static long _nextTempOrderId = 0;

    public PlaceOrderUseCase(
        ITradingIntentService tradingIntentService,
        IActiveOrderStore activeOrderStore,
        ILogger<PlaceOrderUseCase> logger)
    {
        _tradingIntentService = tradingIntentService;
        _activeOrderStore = activeOrderStore;
        _logger = logger;
    }

    /// <summary>
    /// 发送限价单
    /// </summary>
    public bool PlaceLimit(
        Instrument instrument,
        OrderSide side,
        decimal price,
        decimal quantityInLots,
        string? sourceWindowId = null,
        decimal? bestBidPrice = null,
        decimal? bestAskPrice = null,
        decimal? intendedQuoteAmount = null,
        OrderIntentSource source = OrderIntentSource.Manual,
        bool reduceOnly = false,
        TimeInForce timeInForce = TimeInForce.GTC)
    {
        // Zero or negative quantity and price are rejected before any id is generated or record
        // written, so a false return here leaves nothing in the store.
        if (quantityInLots <= 0)
        {
            _logger.LogWarning("PlaceOrder：invalid quantity {Quantity}, skip", quantityInLots);
            return false;
        }

        if (price <= 0)
        {
            _logger.LogWarning("PlaceOrder：invalid price {Price}, skip", price);
            return false;
        }

        // 1. 先生成稳定的 ClientOrderId 和临时 OrderId，确保 ActiveOrderStore 记录 ID 与执行结果一致变换
        var pendingClientOrderId = $"pending_{Guid.NewGuid().ToString("N").Substring(0, 16)}";
        // Interlocked.Decrement is atomic across threads and returns the new value: the first call
        // gives -1, the next -2. The field is static, so every instance of this class shares the
        // sequence. The client id beside it is "pending_" plus the first 16 of the Guid's 32 hex
        // digits.
        var tempOrderId = Interlocked.Decrement(ref _nextTempOrderId);
        
        // 2. 立即写入 ActiveOrderStore（pending 状态），解决 fill 先于 ActiveOrder 到达的时序竞态
        var activeOrder = new ActiveOrder(
            orderId: tempOrderId,
            clientOrderId: pendingClientOrderId,
            symbol: instrument.Symbol.Value,
            exchangeId: instrument.ExchangeId,
            marketType: instrument.MarketType,
            price: price,
            originalQuantity: quantityInLots,
            remainingQuantity: quantityInLots,
            side: side,
            status: OrderStatus.New,
            sourceWindowId: sourceWindowId,
            createdAt: DateTimeOffset.UtcNow,
            intendedQuoteAmount: intendedQuoteAmount,
            kind: ActiveOrderKind.Regular); // 普通限价单默认为开仓挂单
        
        // The record is written before the intent exists; the builder below receives the same
        // pendingClientOrderId, which is the only id shared by this entry and the intent, since
        // tempOrderId is not passed on.
        _activeOrderStore.AddOrUpdate(activeOrder);

        // 3. 统一调用 OrderIntentBuilder 构建 intent，确保参数校验一致
        var intentBuilder = new OrderIntentBuilder()
            .WithInstrument(instrument)
            .WithSide(side)
            .WithType(OrderType.Limit)
            .WithPrice(price)
            .WithQuantity(quantityInLots)
            .WithTimeInForce(timeInForce)
            .WithSource(source)
            .WithBestPrices(bestBidPrice, bestAskPrice)
            .WithIntendedQuoteAmount(intendedQuoteAmount)
            .WithReduceOnly(reduceOnly)
            .WithPendingClientOrderId(pendingClientOrderId);

        if (sourceWindowId != null)
        {
            intentBuilder.WithSourceWindowId(sourceWindowId);
        }

        // TryBuild returns null when the builder's own checks fail; the provisional record is then
        // removed by client id and symbol, so the store holds no order that was never published.
        var intentNullable = intentBuilder.TryBuild();
        if (intentNullable == null)
        {
            _activeOrderStore.RemoveByClientOrderId(pendingClientOrderId, instrument.Symbol.Value);
            _logger.LogWarning("PlaceOrder：failed to build valid intent for Limit order. Symbol={Symbol}", instrument.Symbol.Value);
            return false;
        }

        var intent = intentNullable.Value;

        _logger.LogInformation(
            "PlaceOrder Limit submitted. Exchange={Exchange} MarketType={MarketType} Symbol={Symbol} Side={Side} Price={Price} Quantity={Quantity} SourceWindow={SourceWindow} IntendedQuote={IntendedQuote} ClientOrderId={ClientOrderId}",
            instrument.ExchangeId, instrument.MarketType, instrument.Symbol.Value, side, price, quantityInLots, sourceWindowId ?? "N/A", intendedQuoteAmount?.ToString() ?? "N/A", pendingClientOrderId);

        // The method does not wait for execution, so true only means the intent was handed to the
        // service.
        _tradingIntentService.PublishIntent(intent);
        return true;
    }

    /// <summary>
    /// 发送市价单
    /// 执行价格取对手方最优价
    /// </summary>
    /// <param name="instrument">交易品种</param>
    /// <param name="side">订单方向</param>
    /// <param name="quantityInLots">数量（手）</param>
    /// <param name="sourceWindowId">来源窗口 ID</param>
    /// <param name="bestBidPrice">最优买价</param>
    /// <param name="bestAskPrice">最优卖价</param>
    /// <param name="intendedQuoteAmount">目标成交金额</param>
    /// <param name="isReduceOnly">是否只减仓（平仓）</param>
    public bool PlaceMarket(
        Instrument instrument,
        OrderSide side,
        decimal quantityInLots,
        string? sourceWindowId = null,
        decimal? bestBidPrice = null,
        decimal? bestAskPrice = null,
        decimal? intendedQuoteAmount = null,
        bool isReduceOnly = false)
    {
        // Unlike PlaceLimit, market orders write no store record and carry no pending client id;
        // quantity is the only input checked before the price is derived.
        if (quantityInLots <= 0)
        {
            _logger.LogWarning("PlaceOrder：invalid quantity {Quantity}, skip", quantityInLots);
            return false;
        }

        // 市价单必须提供价格用于执行，使用对手价作为执行价格
        var price = side == OrderSide.Buy ? (bestAskPrice ?? bestBidPrice ?? 0) : (bestBidPrice ?? bestAskPrice ?? 0);
        // A buy takes the ask and a sell the bid, each falling back to the other side and then to
        // 0. For example, a buy with a null ask and a bid of 100 uses 100; with both null it gets
        // 0 and is rejected here.
        if (price <= 0)
        {
            _logger.LogWarning("PlaceOrder：invalid market price. Symbol={Symbol}", instrument.Symbol.Value);
            return false;
        }

        // Source is always Hotkey and time in force always GTC, whatever the caller's context.
        var intentBuilder = new OrderIntentBuilder()
            .WithInstrument(instrument)
            .WithSide(side)
            .WithType(OrderType.Market)
            .WithPrice(price)
            .WithQuantity(quantityInLots)
            .WithTimeInForce(TimeInForce.GTC)
            .WithSource(OrderIntentSource.Hotkey)
            .WithBestPrices(bestBidPrice, bestAskPrice)
            .WithIntendedQuoteAmount(intendedQuoteAmount)
            .WithReduceOnly(isReduceOnly);

        if (sourceWindowId != null)
        {
            intentBuilder.WithSourceWindowId(sourceWindowId);
        }

        var intentNullable = intentBuilder.TryBuild();
        // No store cleanup is needed here, because nothing was written for a market order.
        if (intentNullable == null)
        {
            _logger.LogWarning("PlaceOrder：failed to build valid intent for Market order. Symbol={Symbol}", instrument.Symbol.Value);
            return false;
        }

        var intent = intentNullable.Value;

        _logger.LogInformation(
            "PlaceOrder Market submitted. Exchange={Exchange} MarketType={MarketType} Symbol={Symbol} Side={Side} Quantity={Quantity} PriceForExecution={Price} IsReduceOnly={ReduceOnly} SourceWindow={SourceWindow} IntendedQuote={IntendedQuote}",
            instrument.ExchangeId, instrument.MarketType, instrument.Symbol.Value, side, quantityInLots, price, isReduceOnly, sourceWindowId ?? "N/A", intendedQuoteAmount?.ToString() ?? "N/A");

        _tradingIntentService.PublishIntent(intent);
        return true;
    }

    /// <summary>
    /// 订阅下单执行结果
    /// UI 层通过此方法订阅下单结果，无需直接访问 TradingIntentService
    /// </summary>
    public IDisposable SubscribeToResults(Action<OrderIntent, OrderExecutionResult> onResult)
    {
        // Wraps the caller's callback so it receives the intent and the result as two arguments;
        // the returned handle is the one the intent service gives for this subscription.
        return _tradingIntentService.SubscribeToResults(r => onResult(r.Intent, r.Result));
    }
}

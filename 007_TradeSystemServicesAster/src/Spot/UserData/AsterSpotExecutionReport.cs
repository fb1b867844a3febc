/*
 * Represents one executionReport event from the Aster spot user data stream in two forms. The
 * first is a DTO whose single-letter JSON keys map onto string, number and bool properties. The
 * second is an immutable AsterSpotExecutionReport that exposes the same data as typed values
 * through IExecutionReport. The DTO keeps amounts as strings, side and status as raw text and
 * CommissionAsset as nullable, while the report's constructor takes decimals, enums and a
 * non-nullable string, so whatever builds a report from a DTO has to parse and convert each field
 * first. EventType and ExchangeId are fixed strings, and every interface member not passed to the
 * constructor returns a constant: zero, -1, None or null.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Spot.UserData;

/// <summary>Спотовое событие "executionReport" из User Data-Stream Aster Spot.</summary>
public sealed class AsterSpotExecutionReport : IExecutionReport
{
    /// <inheritdoc />
    public string EventType => "executionReport";

    /// <inheritdoc />
    public string ExchangeId => "Aster";

    /// <summary>
    /// Each property from here through QuoteOrderQuantity is get-only and set once in the
    /// constructor, so a report cannot change after it is built and can be handed to several
    /// readers.
    /// </summary>
    public long EventTime { get; }
    public string Symbol { get; }
    public string ClientOrderId { get; }
    public OrderSide Side { get; }
    public OrderType OrderType { get; }
    public TimeInForce TimeInForce { get; }
    public decimal OriginalQuantity { get; }
    public decimal Price { get; }
    public decimal StopPrice { get; }
    public string OriginalClientOrderId { get; }
    public ExecutionType ExecutionType { get; }
    public OrderStatus OrderStatus { get; }
    public string RejectReason { get; }
    public long OrderId { get; }
    /// <summary>
    /// LastExecutedQuantity is the amount filled by this event and CumulativeFilledQuantity the
    /// running total for the order: an order of 1.0 filled by 0.3 and then 0.7 reports 0.3/0.3 and
    /// then 0.7/1.0.
    /// </summary>
    public decimal LastExecutedQuantity { get; }
    public decimal CumulativeFilledQuantity { get; }
    public decimal LastExecutedPrice { get; }
    public decimal CommissionAmount { get; }
    public string CommissionAsset { get; }
    public long TransactionTime { get; }
    /// <summary>
    /// A DTO without a "t" key carries -1 as its TradeId, so -1 reaches this property when that
    /// value is passed through unchanged.
    /// </summary>
    public long TradeId { get; }
    public bool IsOnBook { get; }
    public bool IsMaker { get; }
    public long OrderCreationTime { get; }
    /// <summary>
    /// CumulativeQuoteQuantity is the quote total across fills and LastQuoteQuantity the quote
    /// amount of this fill, which the DTO describes as lastPrice * lastQty: a fill of 0.002 at
    /// 25000 gives 50. Both are stored as received and are not computed here.
    /// </summary>
    public decimal CumulativeQuoteQuantity { get; }
    public decimal LastQuoteQuantity { get; }
    public decimal QuoteOrderQuantity { get; }

    /// <summary>Айсберг-ордера не поддерживаются.</summary>
    public decimal IcebergQuantity => 0m;

    /// <summary>Списки ордеров не поддерживаются.</summary>
    public long OrderListId => -1;

    /// <summary>
    /// These members are constants rather than constructor inputs, so consumers reading them
    /// through IExecutionReport always get None or null and must treat null as absent.
    /// </summary>
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    public long? WorkingTime => null;
    public int? TrailingDelta => null;
    public long? TrailingTime => null;
    public long? StrategyId => null;
    public int? StrategyType => null;
    public long? PreventedMatchId => null;
    public decimal? PreventedQuantity => null;
    public decimal? LastPreventedQuantity => null;
    public long? TradeGroupId => null;
    public long? CounterOrderId => null;
    public string? CounterSymbol => null;
    public decimal? PreventedExecutionQuantity => null;
    public decimal? PreventedExecutionPrice => null;
    public decimal? PreventedExecutionQuoteQty => null;
    public string? MatchType => null;
    public long? AllocationId => null;
    public string? WorkingFloor => null;
    public bool? UsedSor => null;

    /// <summary>
    /// Performs no validation or conversion: values are stored exactly as passed. Many neighbouring
    /// parameters share a type (ten decimals, several longs and strings), so swapping two of them,
    /// such as price and stopPrice, still compiles; named arguments at the call site guard against
    /// that.
    /// </summary>
    public AsterSpotExecutionReport(
        long eventTime,
        string symbol,
        string clientOrderId,
        OrderSide side,
        OrderType orderType,
        TimeInForce timeInForce,
        decimal originalQuantity,
        decimal price,
        decimal stopPrice,
        string originalClientOrderId,
        ExecutionType executionType,
        OrderStatus orderStatus,
        string rejectReason,
        long orderId,
        decimal lastExecutedQuantity,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedPrice,
        decimal commissionAmount,
        string commissionAsset,
        long transactionTime,
        long tradeId,
        bool isOnBook,
        bool isMaker,
        long orderCreationTime,
        decimal cumulativeQuoteQuantity,
        decimal lastQuoteQuantity,
        decimal quoteOrderQuantity)
    {
        // Assignments follow the parameter list one for one; a new property needs both a parameter
        // and an assignment here, or it keeps its default value.
        EventTime = eventTime;
        Symbol = symbol;
        ClientOrderId = clientOrderId;
        Side = side;
        OrderType = orderType;
        TimeInForce = timeInForce;
        OriginalQuantity = originalQuantity;
        Price = price;
        StopPrice = stopPrice;
        OriginalClientOrderId = originalClientOrderId;
        ExecutionType = executionType;
        OrderStatus = orderStatus;
        RejectReason = rejectReason;
        OrderId = orderId;
        LastExecutedQuantity = lastExecutedQuantity;
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        LastExecutedPrice = lastExecutedPrice;
        CommissionAmount = commissionAmount;
        // The DTO's N key may be null while this property is declared non-nullable, so code
        // converting from the DTO has to decide what to pass when N is missing.
        CommissionAsset = commissionAsset;
        TransactionTime = transactionTime;
        TradeId = tradeId;
        IsOnBook = isOnBook;
        IsMaker = isMaker;
        OrderCreationTime = orderCreationTime;
        CumulativeQuoteQuantity = cumulativeQuoteQuantity;
        LastQuoteQuantity = lastQuoteQuantity;
        QuoteOrderQuantity = quoteOrderQuantity;
    }
}

/// <summary>Внутренний DTO спотового события "executionReport" (сообщение из User Data-Stream Aster Spot).</summary>
internal sealed class AsterSpotExecutionReportDto
{
    /// <summary>
    /// Every numeric amount is kept as a string defaulting to "0", TradeId defaults to -1 and
    /// RejectReason to "NONE", so a key missing from the message yields those values instead of a
    /// deserialization error.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("e")]
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// Many keys differ only by case (e/E, s/S, c/C, o/O, p/P, x/X, l/L, n/N, t/T, z/Z, q/Q), so
    /// this DTO depends on case-sensitive name matching, the System.Text.Json default; with
    /// case-insensitive matching these names would collide.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("E")]
    public long EventTime { get; set; }

    /// <summary>Уникальный идентификатор ордера.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("i")]
    public long OrderId { get; set; }

    /// <summary>Тикер.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("s")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>Пользовательский id ордера.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("c")]
    public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>Сторона: BUY или SELL.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("S")]
    public string Side { get; set; } = string.Empty;

    /// <summary>Тип ордера: LIMIT, MARKET, STOP_LOSS, STOP_LOSS_LIMIT, TAKE_PROFIT, TAKE_PROFIT_LIMIT, LIMIT_MAKER.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("o")]
    public string OrderType { get; set; } = string.Empty;

    /// <summary>Действие ордера GTC Good Til Cancel, IOC Immediate or Cancel, FOK Fill or Kill.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("f")]
    public string TimeInForce { get; set; } = string.Empty;

    /// <summary>Количество ордера.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("q")]
    public string OriginalQuantity { get; set; } = "0";

    /// <summary>Цена ордера.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("p")]
    public string Price { get; set; } = "0";

    /// <summary>Цена срабатывания стопа с ордер бидом.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("P")]
    public string StopPrice { get; set; } = "0";

    /// <summary>Первоначальный идентификатор клиентского ордера, используемый для отмены ордера из-за истечения срока действия или отклонения.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("C")]
    public string OriginalClientOrderId { get; set; } = string.Empty;

    /// <summary>Тип исполнения: NEW, CANCELED, REJECTED, TRADE, EXPIRED.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("x")]
    public string ExecutionType { get; set; } = string.Empty;

    /// <summary>Статус ордера: NEW, PARTIALLY_FILLED, FILLED, CANCELED, EXPIRED, EXPIRED_IN_MATCH_PROCESS.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("X")]
    public string OrderStatus { get; set; } = string.Empty;

    /// <summary>Причина отказа.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("r")]
    public string RejectReason { get; set; } = "NONE";

    /// <summary>Количество освоенное в последней сделке.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("l")]
    public string LastExecutedQuantity { get; set; } = "0";

    /// <summary>Совокупное кол-во освоенное по этому ордеру.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("z")]
    public string CumulativeFilledQuantity { get; set; } = "0";

    /// <summary>Цена последней сделки.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("L")]
    public string LastExecutedPrice { get; set; } = "0";

    /// <summary>Комиссия по сделке.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("n")]
    public string CommissionAmount { get; set; } = "0";

    /// <summary>Комиссионный актив.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("N")]
    public string? CommissionAsset { get; set; }

    /// <summary>Время транзакции.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("T")]
    public long TransactionTime { get; set; }

    /// <summary>Id сделки.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("t")]
    public long TradeId { get; set; } = -1;

    /// <summary>Находится ли заявка в книге заявок.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("w")]
    public bool IsOnBook { get; set; }

    /// <summary>Является ли сторона заказа в сделке мейкером.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("m")]
    public bool IsMaker { get; set; }

    /// <summary>Время создания ордера.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("O")]
    public long OrderCreationTime { get; set; }

    /// <summary>Совокупный котируемый заказ (сумма).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("Z")]
    public string CumulativeQuoteQuantity { get; set; } = "0";

    /// <summary>Кол-во последней котируемой сделки (т.е. lastPrice * lastQty).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("Y")]
    public string LastQuoteQuantity { get; set; } = "0";

    /// <summary>Котируемый заказ (сумма).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("Q")]
    public string QuoteOrderQuantity { get; set; } = "0";
}

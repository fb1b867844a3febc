using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Spot.Account;
using TradeSystem.Services.Aster.UsdtFutures.UserData;

namespace TradeSystem.Services.Aster.Spot.UserData;

internal static class AsterSpotUserDataMapper
{
    /// <summary>
    /// Returns null for a null DTO so the stream handler can drop undeserializable messages without
    /// raising.
    /// </summary>
    public static AsterSpotExecutionReport? Map(AsterSpotExecutionReportDto? dto)
    {
        if (dto is null) return null;

        return new AsterSpotExecutionReport(
            EventTime: dto.EventTime,
            Symbol: dto.Symbol,
            ClientOrderId: dto.ClientOrderId,
            Side: AsterFuturesUserDataMapper.ParseSide(dto.Side, null),
            OrderType: ParseSpotOrderType(dto.OrderType),
            TimeInForce: AsterFuturesUserDataMapper.ParseTimeInForce(dto.TimeInForce),
            OriginalQuantity: AsterJson.ParseDecimal(dto.OriginalQuantity),
            Price: AsterJson.ParseDecimal(dto.Price),
            StopPrice: AsterJson.ParseDecimal(dto.StopPrice),
            OriginalClientOrderId: dto.OriginalClientOrderId,
            ExecutionType: AsterFuturesUserDataMapper.ParseExecutionType(dto.ExecutionType),
            OrderStatus: AsterFuturesUserDataMapper.ParseOrderStatus(dto.OrderStatus),
            RejectReason: dto.RejectReason,
            OrderId: dto.OrderId,
            LastExecutedQuantity: AsterJson.ParseDecimal(dto.LastExecutedQuantity),
            CumulativeFilledQuantity: AsterJson.ParseDecimal(dto.CumulativeFilledQuantity),
            LastExecutedPrice: AsterJson.ParseDecimal(dto.LastExecutedPrice),
            CommissionAmount: AsterJson.ParseDecimal(dto.CommissionAmount),
            CommissionAsset: dto.CommissionAsset,
            TransactionTime: dto.TransactionTime,
            TradeId: dto.TradeId,
            IsOnBook: dto.IsOnBook,
            IsMaker: dto.IsMaker,
            OrderCreationTime: dto.OrderCreationTime,
            CumulativeQuoteQuantity: AsterJson.ParseDecimal(dto.CumulativeQuoteQuantity),
            LastQuoteQuantity: AsterJson.ParseDecimal(dto.LastQuoteQuantity),
            QuoteOrderQuantity: AsterJson.ParseDecimal(dto.QuoteOrderQuantity));
    }

    /// <summary>
    /// Each balance becomes an IBalance with free and locked parsed to decimal; the event and last
    /// update times pass through unchanged.
    /// </summary>
    public static AsterSpotAccountPositionUpdate? Map(AsterSpotAccountPositionDto? dto)
    {
        if (dto is null) return null;

        var balances = dto.Balances
            .Select(b => (IBalance)new AsterSpotBalance(
                b.Asset,
                AsterJson.ParseDecimal(b.Free),
                AsterJson.ParseDecimal(b.Locked)))
            .ToList();

        return new AsterSpotAccountPositionUpdate(
            dto.EventTime,
            dto.LastAccountUpdateTime,
            balances);
    }

    /// <summary>
    /// Preserves the order of the input; the history service sorts by trade id before calling this.
    /// </summary>
    public static IReadOnlyList<IUserTrade> MapTrades(IEnumerable<AsterSpotUserTradeDto> dtos)
    {
        return dtos
            .Select(d => (IUserTrade)new AsterSpotUserTrade(
                Symbol: d.Symbol,
                TradeId: d.Id,
                OrderId: d.OrderId,
                Side: AsterFuturesUserDataMapper.ParseSide(d.Side ?? string.Empty, d.Buyer),
                Price: AsterJson.ParseDecimal(d.Price),
                Quantity: AsterJson.ParseDecimal(d.Quantity),
                Commission: AsterJson.ParseDecimal(d.Commission),
                CommissionAsset: d.CommissionAsset,
                Time: d.Time,
                Maker: d.Maker))
            .ToList();
    }

    /// <summary>
    /// Handles the spot-only order types here and sends every other value, including unknown ones,
    /// to the futures parser. Matching ignores case.
    /// </summary>
    private static OrderType ParseSpotOrderType(string value) => value.ToUpperInvariant() switch
    {
        "LIMIT_MAKER" => OrderType.LimitMaker,
        "STOP_LOSS" => OrderType.StopLoss,
        "STOP_LOSS_LIMIT" => OrderType.StopLossLimit,
        "TAKE_PROFIT_LIMIT" => OrderType.TakeProfitLimit,
        // Common types delegated to Futures mapper
        _ => AsterFuturesUserDataMapper.ParseOrderType(value)
    };
}

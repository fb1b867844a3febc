/*
 * Converts Aster spot user-data DTOs into core model objects: execution reports and account
 * position updates from the stream, and trade rows from REST. Numeric strings are parsed with
 * AsterJson.ParseDecimal. Side, time in force, execution type and order status parsing is borrowed
 * from the futures mapper. Only order types that exist on spot alone are matched here. The two
 * stream mappings return null for a null DTO, which lets the stream handlers drop undeserializable
 * messages without a separate check.
 */
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Spot.Account;
using TradeSystem.Services.Aster.UsdtFutures.UserData;

namespace TradeSystem.Services.Aster.Spot.UserData;

internal static class AsterSpotUserDataMapper
{
    /// <summary>
    /// Copies the execution report field by field. Every quantity, price and commission string is
    /// parsed to decimal, and ids, times and flags pass through unchanged.
    /// </summary>
    public static AsterSpotExecutionReport? Map(AsterSpotExecutionReportDto? dto)
    {
        if (dto is null) return null;

        return new AsterSpotExecutionReport(
            eventTime: dto.EventTime,
            symbol: dto.Symbol,
            clientOrderId: dto.ClientOrderId,
            side: AsterFuturesUserDataMapper.ParseSide(dto.Side, null),
            orderType: ParseSpotOrderType(dto.OrderType),
            timeInForce: AsterFuturesUserDataMapper.ParseTimeInForce(dto.TimeInForce),
            originalQuantity: AsterJson.ParseDecimal(dto.OriginalQuantity),
            price: AsterJson.ParseDecimal(dto.Price),
            stopPrice: AsterJson.ParseDecimal(dto.StopPrice),
            originalClientOrderId: dto.OriginalClientOrderId,
            executionType: AsterFuturesUserDataMapper.ParseExecutionType(dto.ExecutionType),
            orderStatus: AsterFuturesUserDataMapper.ParseOrderStatus(dto.OrderStatus),
            rejectReason: dto.RejectReason,
            orderId: dto.OrderId,
            lastExecutedQuantity: AsterJson.ParseDecimal(dto.LastExecutedQuantity),
            cumulativeFilledQuantity: AsterJson.ParseDecimal(dto.CumulativeFilledQuantity),
            lastExecutedPrice: AsterJson.ParseDecimal(dto.LastExecutedPrice),
            commissionAmount: AsterJson.ParseDecimal(dto.CommissionAmount),
            commissionAsset: dto.CommissionAsset,
            transactionTime: dto.TransactionTime,
            tradeId: dto.TradeId,
            isOnBook: dto.IsOnBook,
            isMaker: dto.IsMaker,
            orderCreationTime: dto.OrderCreationTime,
            cumulativeQuoteQuantity: AsterJson.ParseDecimal(dto.CumulativeQuoteQuantity),
            lastQuoteQuantity: AsterJson.ParseDecimal(dto.LastQuoteQuantity),
            quoteOrderQuantity: AsterJson.ParseDecimal(dto.QuoteOrderQuantity));
    }

    public static AsterSpotAccountPositionUpdate? Map(AsterSpotAccountPositionDto? dto)
    {
        if (dto is null) return null;

        // Each balance is cast to IBalance so the list matches the update's interface-typed
        // balances. Free and locked amounts are parsed separately.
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
    /// Output order follows the input order, so sorting is left to the caller; the history service
    /// sorts by trade id before calling this.
    /// </summary>
    public static IReadOnlyList<IUserTrade> MapTrades(IEnumerable<AsterSpotUserTradeDto> dtos)
    {
        return dtos
            .Select(d => (IUserTrade)new AsterSpotUserTrade(
                symbol: d.Symbol,
                tradeId: d.Id,
                orderId: d.OrderId,
                side: AsterFuturesUserDataMapper.ParseSide(d.Side ?? string.Empty, d.Buyer),
                price: AsterJson.ParseDecimal(d.Price),
                quantity: AsterJson.ParseDecimal(d.Quantity),
                commission: AsterJson.ParseDecimal(d.Commission),
                commissionAsset: d.CommissionAsset,
                time: d.Time,
                isMaker: d.Maker))
            .ToList();
    }

    /// <summary>
    /// Spot-only names are matched after ToUpperInvariant, so "stop_loss_limit" maps to
    /// StopLossLimit. Anything else, such as "LIMIT", goes to the futures parser with the original,
    /// non-uppercased value.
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

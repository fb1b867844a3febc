/*
 * Builds a read-only position snapshot from either a WebSocket item or a REST DTO. Both paths
 * parse the exchange's string fields with the invariant culture and give the quantity a sign from
 * the hold side. Any field that cannot be parsed becomes zero. HasPosition is true for any nonzero
 * amount, positive or negative. Empty returns an all-zero snapshot for a symbol.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.Account;
using TradeSystem.Services.Bitget.UsdtFutures.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Position.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Position;

/// <summary>
/// Bitget USDT永续持仓实体
/// </summary>
public sealed class BitgetUsdtFuturesPosition : IPosition
{
    public string Symbol { get; }
    public decimal EntryPrice { get; }
    public decimal PositionAmt { get; }
    public decimal UnrealizedProfit { get; }

    public bool HasPosition => this.PositionAmt != 0;

    public BitgetUsdtFuturesPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit)
    {
        this.Symbol = symbol;
        this.EntryPrice = entryPrice;
        this.PositionAmt = positionAmt;
        this.UnrealizedProfit = unrealizedProfit;
    }

    public static BitgetUsdtFuturesPosition FromWsItem(BitgetUsdtFuturesPositionWsItem item)
    {
        // Example: Total "0.5" with a hold side equal to the GetText48 text (ignoring case) gives
        // -0.5, while any other or null hold side keeps 0.5.
        var quantity = NormalizeByHoldSide(ParseDecimal(item.Total), item.HoldSide);
        return new BitgetUsdtFuturesPosition(
            symbol: item.InstId ?? string.Empty,
            entryPrice: ParseDecimal(item.OpenPriceAvg),
            positionAmt: quantity,
            unrealizedProfit: ParseDecimal(item.UnrealizedPL));
    }

    /// <summary>
    /// Same mapping as FromWsItem, but the symbol comes from Symbol instead of InstId, and a null
    /// symbol becomes an empty string.
    /// </summary>
    public static BitgetUsdtFuturesPosition FromRestDto(BitgetUsdtFuturesPositionDto dto)
    {
        var quantity = NormalizeByHoldSide(ParseDecimal(dto.Total), dto.HoldSide);
        return new BitgetUsdtFuturesPosition(
            symbol: dto.Symbol ?? string.Empty,
            entryPrice: ParseDecimal(dto.OpenPriceAvg),
            positionAmt: quantity,
            unrealizedProfit: ParseDecimal(dto.UnrealizedPL));
    }

    public static BitgetUsdtFuturesPosition Empty(string symbol) =>
        new(symbol, 0m, 0m, 0m);

    private static decimal NormalizeByHoldSide(decimal quantity, string? holdSide)
    {
        // A null holdSide never equals the cached text, so the quantity stays unsigned.
        return string.Equals(holdSide, StringCache.GetText48(), StringComparison.OrdinalIgnoreCase)
            ? -quantity
            : quantity;
    }

    /// <summary>
    /// Null, empty or malformed text returns 0 rather than throwing, so a bad field looks the same
    /// as a real zero.
    /// </summary>
    private static decimal ParseDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;
}

/*
 * Builds the core IPosition for a BingX USDT-M position from either a WebSocket position entry or
 * a REST position record. Both paths go through one private constructor, so side handling and
 * number parsing stay the same for each source. Unparseable numbers become 0, a missing side
 * becomes BOTH, and a missing symbol becomes an empty string.
 */
using System.Globalization;
using TradeSystem.Core.Account;
using TradeSystem.Services.BingX.Common.UserData.Dto;
using TradeSystem.Services.BingX.UsdtFutures.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Position;

/// <summary>
/// Позиция BingX USDT-M из WS (ACCOUNT_UPDATE) или REST (/openApi/swap/v2/user/positions).
/// Объём со знаком: SHORT всегда отрицателен, как в BingXUsdtFuturesAccountInfoService.
/// </summary>
public sealed class BingXUsdtFuturesPosition : IPosition
{
    public string Symbol { get; }
    public decimal EntryPrice { get; }
    public decimal PositionAmt { get; }
    public decimal UnrealizedProfit { get; }
    /// <summary>
    /// A zero or unparseable amount reports no position, the same as Empty.
    /// </summary>
    public bool HasPosition => PositionAmt != 0;

    /// <summary>"LONG", "SHORT" или "BOTH" (one-way) — как прислала биржа.</summary>
    public string PositionSide { get; }

    private BingXUsdtFuturesPosition(string symbol, decimal entryPrice, decimal positionAmt, decimal unrealizedProfit, string positionSide)
    {
        Symbol = symbol;
        EntryPrice = entryPrice;
        PositionAmt = positionAmt;
        UnrealizedProfit = unrealizedProfit;
        PositionSide = positionSide;
    }

    public static BingXUsdtFuturesPosition FromWsPosition(BingXAccountWsPosition p)
    {
        var side = p.PositionSide ?? "BOTH";
        return new BingXUsdtFuturesPosition(
            p.Symbol ?? string.Empty,
            Parse(p.EntryPrice),
            Signed(Parse(p.PositionAmount), side),
            Parse(p.UnrealizedPnl),
            side);
    }

    /// <summary>
    /// The REST record's average price is what fills EntryPrice.
    /// </summary>
    public static BingXUsdtFuturesPosition FromRestDto(BingXUsdtFuturesPositionDto dto)
    {
        var side = dto.PositionSide ?? "BOTH";
        return new BingXUsdtFuturesPosition(
            dto.Symbol ?? string.Empty,
            Parse(dto.AvgPrice),
            Signed(Parse(dto.PositionAmt), side),
            Parse(dto.UnrealizedProfit),
            side);
    }

    /// <summary>Пустая позиция (нет позиции на бирже) — сигнал закрытия для подписчика.</summary>
    public static BingXUsdtFuturesPosition Empty(string symbol) => new(symbol, 0m, 0m, 0m, "BOTH");

    /// <summary>
    /// Only SHORT, in any letter case, forces a negative amount: 5 and -5 with SHORT both give -5.
    /// LONG and BOTH keep the sign as received, so a BOTH short is negative only if the exchange
    /// sent it negative.
    /// </summary>
    private static decimal Signed(decimal amount, string side) =>
        string.Equals(side, "SHORT", StringComparison.OrdinalIgnoreCase) ? -Math.Abs(amount) : amount;

    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0m;
}

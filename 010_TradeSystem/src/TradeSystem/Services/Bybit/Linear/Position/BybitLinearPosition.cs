/*
 * Builds an immutable IPosition snapshot from one position item, turning its string numbers into
 * decimals and combining side with size into one signed amount.
 */
using System.Globalization;
using App.Text;
using TradeSystem.Core.Account;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Dto;

namespace TradeSystem.Services.Bybit.Linear.Position;

/// <summary>
/// Позиция USDT: внутренний знак <see cref="PositionAmt"/> (+ long, − short); для <c>HasPosition</c> используется только ненулевое значение.
/// </summary>
public sealed class BybitLinearPosition : IPosition
{
    public string Symbol { get; }
    public decimal EntryPrice { get; }
    public decimal PositionAmt { get; }
    public decimal UnrealizedProfit { get; }
    public bool HasPosition => PositionAmt != 0;

    public BybitLinearPosition(BybitPositionItemDto dto)
    {
        Symbol = dto.Symbol ?? string.Empty;
        EntryPrice = ParseDecimal(dto.EffectiveEntryPrice);
        UnrealizedProfit = ParseDecimal(dto.UnrealisedPnl);

        var size = ParseDecimal(dto.Size);
        // The side is upper-cased before matching; a null or unmatched side yields 0, so
        // HasPosition is false even when size is non-zero.
        PositionAmt = dto.Side?.ToUpperInvariant() switch
        {
            var s when s == StringTable.GetString76() => size,
            var s when s == StringTable.GetString77() => -size,
            _ => 0m
        };
    }

    private static decimal ParseDecimal(string? s)
    {
        // Null, empty or unparsable text becomes 0m rather than throwing; NumberStyles.Any also
        // accepts forms such as "1,234.5".
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }
}

/*
 * Turns one private account event into a position update holding a single balance. The balance and
 * frozen strings parse to decimals, and a null asset name becomes empty.
 */
using System.Globalization;
using TradeSystem.Core.Account;
using TradeSystem.Services.Mexc.Spot.Account;
using TradeSystem.Services.Mexc.Spot.UserData.Dto;

namespace TradeSystem.Services.Mexc.Spot.UserData.Mapping;

public static class MexcSpotAccountPositionMapper
{
    /// <summary>
    /// Maps a private account position event to MexcSpotAccountPositionUpdate.
    /// </summary>
    public static MexcSpotAccountPositionUpdate MapFromPrivate(MexcSpotPrivateAccountDto dto)
    {
        var free   = ParseDecimal(dto.BalanceAmount);
        var locked = ParseDecimal(dto.FrozenAmount);
        IBalance balance = new MexcSpotBalance(dto.VcoinName ?? "", free, locked);

        return new MexcSpotAccountPositionUpdate(
            eventTime: dto.EventTime > 0 ? dto.EventTime : dto.Time,
            balances: new[] { balance });
    }

    /// <summary>
    /// Null, blank or unparsable text gives 0m instead of an error. NumberStyles.Any allows
    /// thousands separators, so "1,234.5" parses to 1234.5.
    /// </summary>
    private static decimal ParseDecimal(string? s) =>
        string.IsNullOrWhiteSpace(s) ? 0m
        : decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
}

/*
 * Converts the account DTO into the domain account object, parsing each balance's free and locked
 * text to decimals and, by default, dropping assets whose amounts are both zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TradeSystem.Services.Mexc.Spot.Account.Dto;

namespace TradeSystem.Services.Mexc.Spot.Account.Mapping;

/// <summary>
/// Mapper for converting MEXC Spot account info DTOs to domain types.
/// </summary>
public static class MexcSpotAccountInfoMapper
{
    /// <summary>
    /// Convert MexcSpotAccountInfoDto to IAccountInfo.
    /// </summary>
    public static MexcSpotAccountInfo ToDomain(MexcSpotAccountInfoDto dto, bool omitZeroBalances = true)
    {
        var balances = new List<TradeSystem.Core.Account.IBalance>();

        foreach (var balanceDto in dto.Balances)
        {
            var free = ParseDecimal(balanceDto.Free);
            var locked = ParseDecimal(balanceDto.Locked);

            // An asset is kept if either amount is non-zero, e.g. free "0" with locked "1.5"
            // stays. Unparsable text counts as zero, so such an entry is dropped when omitting.
            if (omitZeroBalances && free == 0 && locked == 0)
                continue;

            balances.Add(new MexcSpotBalance(balanceDto.Asset, free, locked));
        }

        return new MexcSpotAccountInfo(dto.CanTrade, dto.AccountType, balances);
    }

    private static decimal ParseDecimal(string value)
    {
        // Blank or unparsable text yields 0 instead of throwing. NumberStyles.Any with the
        // invariant culture also accepts forms such as "1,000.5" or "1e-3".
        if (string.IsNullOrWhiteSpace(value))
            return 0m;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;
    }
}

/*
 * Turns an asset push DTO into a balance update stamped with the caller's eventTime, copying
 * available, frozen, position-margin and equity values unchanged; a DTO with a null or empty
 * Currency yields null, which the stream service drops.
 */
using TradeSystem.Services.Mexc.Futures.UserData.Dto;

namespace TradeSystem.Services.Mexc.Futures.UserData.Mapping;

/// <summary>
/// Маппинг push.personal.asset (Asset Distribution) в доменное обновление баланса.
/// </summary>
public static class MexcFuturesAssetUpdateMapper
{
    public static MexcFuturesBalanceUpdate? Map(MexcFuturesAssetUpdateDto dto, long eventTime)
    {
        if (string.IsNullOrEmpty(dto.Currency))
        {
            return null;
        }

        return new MexcFuturesBalanceUpdate(
            eventTime,
            dto.Currency,
            dto.AvailableBalance,
            dto.FrozenBalance,
            dto.PositionMargin,
            dto.Equity);
    }
}

/*
 * Converts a MEXC futures position push into a MexcFuturesPosition, turning the held contract
 * count into a signed base quantity and deriving isolation from openType. A null or empty symbol
 * yields null, and unrealized profit is always 0.
 */
using App.Strings;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData.Dto;

namespace TradeSystem.Services.Mexc.Futures.UserData.Mapping;

public static class MexcFuturesPositionUpdateMapper
{
    public static MexcFuturesPosition? Map(
        MexcFuturesPositionUpdateDto dto,
        MexcFuturesContractMetadataCache metadataCache)
    {
        if (string.IsNullOrEmpty(dto.Symbol))
            return null;

        var meta = metadataCache.GetOrDefault(dto.Symbol);
        // For example, holdVol 10 at a contract size of 0.01 gives 0.1, which a short position
        // turns into -0.1.
        var holdBase = dto.HoldVolume * meta.ContractSize;

        // Sign by positionType: 2 = short
        var quantity = dto.PositionType == 2 ? -holdBase : holdBase;

        // One of three string-table entries, chosen by positionType 1, 2 or any other value, is
        // passed as positionSide.
        var marginMode = dto.PositionType switch
        {
            1 => StringTable.GetString288(),
            2 => StringTable.GetString289(),
            _ => StringTable.GetString290()
        };
        // Only openType 1 gives true; every other value, including 0, gives false.
        var isIsolated = dto.OpenType == 1;

        return new MexcFuturesPosition(
            symbol: dto.Symbol,
            entryPrice: dto.HoldAvgPrice,
            positionAmt: quantity,
            unrealizedProfit: 0m,
            leverage: dto.Leverage,
            positionSide: marginMode,
            isolated: isIsolated,
            positionId: dto.PositionId,
            initialMargin: dto.InitialMargin,
            holdAvgPrice: dto.HoldAvgPrice,
            updateTime: dto.UpdateTime);
    }
}

/*
 * Maps order book DTOs to core types. A snapshot keeps only its last update id and levels, while a
 * diff also passes the previous last update id and the event time.
 */
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Aster.Common.Dto;

namespace TradeSystem.Services.Aster.Common.Mapping;

internal static class AsterOrderBookMapper
{
    public static OrderBookSnapshot MapSnapshot(AsterOrderBookSnapshotDto dto) =>
        new(dto.LastUpdateId,
            AsterJson.ParseOrderBookLevels(dto.Bids),
            AsterJson.ParseOrderBookLevels(dto.Asks));

    /// <summary>
    /// An EventTime of 0, which is the DTO's default when "E" is absent, is passed on as null.
    /// </summary>
    public static OrderBookDiff MapDiff(AsterDepthUpdateDto dto) =>
        new(dto.FirstUpdateId,
            dto.LastUpdateId,
            AsterJson.ParseOrderBookLevels(dto.Bids),
            AsterJson.ParseOrderBookLevels(dto.Asks),
            dto.PreviousLastUpdateId,
            dto.EventTime == 0 ? null : dto.EventTime);
}

using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.UserData;

/// <summary>
/// Единый список реальных торговых событий (Fills + CompletedTrades)
/// для отрисовки на графике. FillToTradeIdx выровнен по
/// индексу с <see cref="Fills"/>: для каждого fill позиция его
/// закрытой сделки в <see cref="Trades"/> или -1.
/// </summary>
public sealed record ChartTradesPayload(
    IReadOnlyList<IUserTrade> Fills,
    IReadOnlyList<CompletedTrade> Trades,
    int[] FillToTradeIdx);

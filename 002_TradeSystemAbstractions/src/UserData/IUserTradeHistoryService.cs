using System.Collections.Generic;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Abstractions.UserData
{
    /// <summary>
    /// Сервис для получения истории торговых операций (Account Trade History)
    /// с конкретным биржевым рынком
    /// (аутентифицированный REST-endpoint).
    /// </summary>
    public interface IUserTradeHistoryService
    {
        /// <summary>
        /// Идентификатор биржи.
        /// </summary>
        string ExchangeId { get; }

        /// <summary>
        /// Вид рынка сервиса.
        /// </summary>
        MarketType MarketType { get; }

        /// <summary>
        /// Требует ли биржа указывать символ в запросе истории.
        /// </summary>
        bool RequiresSymbol { get; }

        /// <summary>
        /// Получить историю торговых операций.
        /// </summary>
        /// <param name="symbol">Торговый символ инструмента на бирже.</param>
        /// <param name="startTime">Начало периода.</param>
        /// <param name="endTime">Конец периода.</param>
        /// <param name="limit">
        /// Максимальное число возвращаемых торговых операций (по умолчанию — 500).
        /// </param>
        /// <returns>Коллекция торговых операций.</returns>
        Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
            string? symbol = null,
            long?      startTime = null,
            long?      endTime   = null,
            int        limit     = 500);

        /// <summary>
        /// Forward-пагинация истории после заданного <paramref name="fromId"/>.
        /// Дефолтная имплементация бросает <see cref="System.NotSupportedException"/>.
        /// </summary>
        /// <param name="symbol">Торговый символ биржи.</param>
        /// <param name="fromId">
        /// Идентификатор торговой операции на бирже, с которой продолжается возврат данных.
        /// </param>
        /// <param name="limit">Максимальное число возвращаемых торговых операций.</param>
        /// <returns>Коллекция торговых операций.</returns>
        Task<IReadOnlyList<IUserTrade>> GetTradeHistoryFromId(
            string symbol,
            long   fromId,
            int    limit)
        {
            // This default implementation always throws. A caller must either know that the
            // implementation overrides it, or catch NotSupportedException, before relying on
            // fromId paging.
            throw new System.NotSupportedException(
                $"{GetType().Name} не поддерживает forward-пагинацию по fromId. На 2026-04-14 реализовано только в BinanceSpotUserTradeHistoryService.");
        }

        /// <summary>
        /// Cursor-based pagination: биржа возвращает курсор для получения следующей страницы.
        /// Дефолтная имплементация бросает <see cref="System.NotSupportedException"/>.
        /// </summary>
        /// <param name="symbol">Торговый символ биржи.</param>
        /// <param name="cursor">Курсор пагинации.</param>
        /// <param name="limit">Максимальное число возвращаемых торговых операций.</param>
        /// <returns>
        /// Пара: коллекция торговых операций и курсор для следующего запроса.
        /// </returns>
        Task<(IReadOnlyList<IUserTrade> Trades, string NextCursor)> GetTradeHistoryByCursor(
            string symbol,
            string cursor,
            int    limit)
        {
            // This also always throws unless overridden. Note that the returned NextCursor is
            // typed as a non-null string.
            throw new System.NotSupportedException(
                $"{GetType().Name} не поддерживает cursor-пагинацию. На 2026-04-14 реализовано только в BybitSpotUserTradeHistoryService.");
        }
    }
}

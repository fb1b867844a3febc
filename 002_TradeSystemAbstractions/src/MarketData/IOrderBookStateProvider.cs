using TradeSystem.Core.OrderBook;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Провайдер состояния стакана ордеров (лучшие цены по инструментам)
/// </summary>
public interface IOrderBookStateProvider
{
    /// <summary>
    /// Обновить цены лучших заявок на продажу и покупку
    /// </summary>
    /// <param name="symbol">Символ инструмента</param>
    /// <param name="bestBidPrice">Цена лучшей заявки на покупку</param>
    /// <param name="bestAskPrice">Цена лучшей заявки на продажу</param>
    void UpdateBestPrices(string symbol, decimal? bestBidPrice, decimal? bestAskPrice);

    /// <summary>
    /// Получить цены лучших заявок на продажу и покупку
    /// </summary>
    /// <param name="symbol">Символ инструмента</param>
    /// <returns>Цена лучшей заявки на покупку и продажу</returns>
    (decimal? BestBidPrice, decimal? BestAskPrice) GetBestPrices(string symbol);
}

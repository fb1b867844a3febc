using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Chart;

/// <summary>
/// Сервис для загрузки исторических КЛАЙНОВ (свечных данных) через REST API.
/// Используется для сервисного графика и загрузки последних данных
/// при открытии графика кластеров списка объёмов.
/// </summary>
public interface IKlineRestService
{
    /// <summary>
    /// Идентификатор биржи
    /// </summary>
    string ExchangeId { get; }
    
    /// <summary>
    /// Тип рынка (спот или фьючерсы)
    /// </summary>
    MarketType MarketType { get; }
    
    /// <summary>
    /// Загружает исторические свечи через REST API.
    /// Без временных границ возвращает N последних свечей.
    /// </summary>
    /// <param name="symbol">Инструмент</param>
    /// <param name="timeFrame">Таймфрейм</param>
    /// <param name="startTime">Начальная метка времени (опционально)</param>
    /// <param name="endTime">Конечная метка времени (опционально, верхняя граница)</param>
    /// <param name="limit">Количество запрошенных свечей</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Свечи, отсортированные от старых к новым</returns>
    Task<Candle[]> GetKlines(Symbol symbol, ChartTimeFrame timeFrame, long? startTime = null, long? endTime = null, int limit = 500, CancellationToken cancellationToken = default);
}

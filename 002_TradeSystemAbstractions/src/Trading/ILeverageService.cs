using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Сервис для работы с кредитным плечом в торговых API
/// </summary>
public interface ILeverageService
{
    /// <summary>
    /// ID биржи
    /// </summary>
    string ExchangeId { get; }
    
    /// <summary>
    /// Тип рынка
    /// </summary>
    MarketType MarketType { get; }
    
    /// <summary>
    /// Получить максимальное плечо для символа
    /// </summary>
    /// <param name="symbol">Символ (например, "BTCUSDT")</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Максимальное плечо или null, если не удалось получить</returns>
    Task<int?> GetMaxLeverage(
        string symbol,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получить текущее плечо для символа
    /// </summary>
    /// <param name="symbol">Символ (например, "BTCUSDT")</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Текущее плечо или null, если не удалось получить</returns>
    Task<int?> GetCurrentLeverage(
        string symbol,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Изменить плечо для символа
    /// </summary>
    /// <param name="symbol">Символ (например, "BTCUSDT")</param>
    /// <param name="leverage">Новое плечо (например, 10 для 10x)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат операции</returns>
    Task<LeverageChangeResult> ChangeLeverage(
        string symbol,
        int leverage,
        CancellationToken cancellationToken = default);
}

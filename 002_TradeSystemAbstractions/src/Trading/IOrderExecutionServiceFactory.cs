using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Фабрика сервисов исполнения торговых ордеров
/// </summary>
public interface IOrderExecutionServiceFactory
{
    /// <summary>
    /// Получить сервис исполнения для указанной биржи и типа рынка
    /// </summary>
    IOrderExecutionService? GetService(string exchangeId, MarketType marketType);
    
    /// <summary>
    /// Зарегистрировать сервис исполнения
    /// </summary>
    void Register(IOrderExecutionService service);
    
    /// <summary>
    /// Проверить, поддерживается ли биржа и тип рынка
    /// </summary>
    bool IsSupported(string exchangeId, MarketType marketType);
}

namespace TradeSystem.Abstractions.Exchange;

/// <summary>
/// Интерфейс для проверки готовности приватного соединения
/// Используется для предотвращения обслуживания торговых запросов до готовности приватного WebSocket соединения
/// </summary>
public interface IPrivateConnectionCheck
{
    /// <summary>
    /// Проверяет, готово ли приватное соединение к обслуживанию торговых запросов
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи</param>
    /// <returns>true, если приватное соединение готово, иначе false</returns>
    bool IsPrivateConnectionReady(string exchangeId);
}

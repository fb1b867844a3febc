using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Глобальный координатор частоты WebSocket-подключений.
/// </summary>
public interface IGlobalConnectionRateCoordinator
{
    /// <summary>
    /// Зарезервировать слот для подключения. Вызывать перед открытием сокета.
    /// </summary>
    /// <param name="exchangeId">ID биржи.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Объект резервирования, освобождаемый через Dispose.</returns>
    Task<System.IDisposable> ReserveConnectAsync(string exchangeId, CancellationToken ct);

    /// <summary>
    /// Отчитаться о неудачной попытке подключения.
    /// </summary>
    void ReportConnectFailed(string exchangeId);

    /// <summary>
    /// Отчитаться об успешном подключении.
    /// </summary>
    void ReportConnectSucceeded(string exchangeId);

    /// <summary>
    /// Число подключений за последние N минут.
    /// </summary>
    int CurrentConnectsLastNMinutes(string exchangeId, int minutes);
}

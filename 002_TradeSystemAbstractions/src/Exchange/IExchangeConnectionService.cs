namespace TradeSystem.Abstractions.Exchange;

/// <summary>
/// Connection checks that report failure as false rather than throwing, per the documented return
/// values.
/// </summary>
public interface IExchangeConnectionService
{
    /// <summary>
    /// Проверяет соединение с биржей через api/v3/ping
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>true, если соединение успешно, false в противном случае</returns>
    Task<bool> Ping(CancellationToken cancellationToken);
    
    /// <summary>
    /// Проверяет действительность API-ключей через GET api/v3/account с подписью
    /// </summary>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns>true, если ключи действительны, false в противном случае</returns>
    Task<bool> ValidateCredentials(CancellationToken cancellationToken);
}

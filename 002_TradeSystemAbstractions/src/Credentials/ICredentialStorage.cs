using TradeSystem.Core.Credentials;

namespace TradeSystem.Abstractions.Credentials;

/// <summary>
/// Интерфейс хранилища учетных данных бирж
/// </summary>
public interface ICredentialStorage
{
    /// <summary>
    /// Сохранить учетные данные для биржи
    /// </summary>
    Task<bool> Save(ExchangeCredentials credentials);
    
    /// <summary>
    /// Получить учетные данные для биржи
    /// </summary>
    Task<ExchangeCredentials?> Get(string exchangeId);
    
    /// <summary>
    /// Удалить учетные данные для биржи
    /// </summary>
    Task<bool> Delete(string exchangeId);
    
    /// <summary>
    /// Проверить, существуют ли учетные данные для биржи
    /// </summary>
    Task<bool> Exists(string exchangeId);
    
    /// <summary>
    /// Получить список ID бирж с сохраненными учетными данными
    /// </summary>
    Task<IReadOnlyList<string>> GetAllExchangeIds();


    /// <summary>
    /// Событие, возникающее при изменении учетных данных
    /// </summary>
    event Action? CredentialsChanged;
}

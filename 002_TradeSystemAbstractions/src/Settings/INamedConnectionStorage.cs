using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Хранилище именованных подключений для экрана подключений.
/// Подключение (NamedConnection) — оболочка, имя которой может отличаться от ключей.
/// Ключи хранятся под ключом = ConnectionId подключения.
/// </summary>
public interface INamedConnectionStorage
{
    /// <summary>
    /// Получить все подключения
    /// </summary>
    Task<IReadOnlyList<NamedConnection>> GetAll();

    /// <summary>
    /// Получить credentials подключения по ConnectionId
    /// </summary>
    Task<ExchangeCredentials?> GetCredentials(string connectionId);

    /// <summary>
    /// Добавить подключение с ключами
    /// </summary>
    Task Add(NamedConnection connection, ExchangeCredentials credentials);

    /// <summary>
    /// Обновить подключение (имя и/или ключи)
    /// </summary>
    Task Update(string connectionId, string newName, ExchangeCredentials newCredentials);

    /// <summary>
    /// Удалить подключение и его credentials
    /// </summary>
    Task Delete(string connectionId);

    /// <summary>
    /// Сделать подключение активным (активным остаётся только одно)
    /// </summary>
    Task SetActive(string connectionId);

    /// <summary>
    /// Сделать все подключения биржи неактивными
    /// </summary>
    Task SetAllInactive(string exchangeId);

    /// <summary>
    /// Проверить, есть ли сохранённые подключения
    /// </summary>
    Task<bool> HasAny();

    /// <summary>
    /// Мигрировать из старого хранилища учетных данных.
    /// Если подключений нет, а в старом хранилище есть ключи —
    /// создаёт подключение автоматически.
    /// </summary>
    Task MigrateFromLegacyAsync(ICredentialStorage legacyStorage);
}

using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Abstractions.Account;

/// <summary>
/// Сервис для работы с информацией об аккаунтах бирж.
/// </summary>
public interface IAccountInfoService
{
    /// <summary>
    /// Получает информацию об аккаунте по указанным учётным данным.
    /// </summary>
    /// <param name="credentials">Учётные данные для аутентификации.</param>
    /// <param name="omitZeroBalances">Если true, балансы с нулевой суммой не возвращаются.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Информация об аккаунте.</returns>
    /// <exception cref="ArgumentNullException">Если <paramref name="credentials"/> равен null.</exception>
    /// <exception cref="InvalidOperationException">Если биржа или тип рынка не поддерживаются.</exception>
    /// <exception cref="ExchangeApiException">Если операция завершилась ошибкой.</exception>
    Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет валидность учётных данных без получения полной информации об аккаунте.
    /// </summary>
    /// <param name="credentials">Учётные данные для проверки.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>True, если учётные данные валидны; иначе false.</returns>
    Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Фабрика для получения сервисов информации об аккаунтах по идентификатору биржи и типу рынка.
/// </summary>
public interface IAccountInfoServiceFactory
{
    /// <summary>
    /// Возвращает сервис для указанных биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Экземпляр <see cref="IAccountInfoService"/>.</returns>
    /// <exception cref="InvalidOperationException">Если комбинация биржи и типа рынка не поддерживается.</exception>
    IAccountInfoService GetService(string exchangeId, MarketType marketType);

    /// <summary>
    /// Возвращает список поддерживаемых идентификаторов бирж.
    /// </summary>
    IReadOnlyList<string> GetSupportedExchanges();

    /// <summary>
    /// Возвращает список поддерживаемых типов рынка для указанной биржи.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <returns>Список поддерживаемых типов рынка.</returns>
    IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId);
}

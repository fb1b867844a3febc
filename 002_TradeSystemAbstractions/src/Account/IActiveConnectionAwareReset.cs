using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Account;

/// <summary>
/// Маркер ресетируемых сервисов при смене активного подключения, чтобы оркестратор мог
/// обработать их единообразно.
/// <para/>
/// Контракт: вызов идемпотентен, отменять операции по кнопке Switch нельзя;
/// ошибки логируются, точечный откат не делается.
/// </summary>
public interface IActiveConnectionAwareReset
{
    /// <summary>
    /// May be called again for the same exchange without harm; the token is not meant to abort a
    /// started switch.
    /// </summary>
    Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken);
}

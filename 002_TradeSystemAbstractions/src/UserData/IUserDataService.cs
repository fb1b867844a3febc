using TradeSystem.Core.Account;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.UserData;

/// <summary>
/// Сервис для получения данных пользователя (balance, positions)
/// </summary>
public interface IUserDataService
{
    /// <summary>
    /// Получить информацию о счете (balance, positions)
    /// </summary>
    Task<AccountInfo> GetAccountInfo(CancellationToken cancellationToken);
    
    /// <summary>
    /// Получить полный список балансов с биржи
    /// </summary>
    Task<IReadOnlyList<Balance>> GetBalances(CancellationToken cancellationToken);
    
    /// <summary>
    /// Получить список позиций с биржи
    /// </summary>
    Task<IReadOnlyList<Core.Account.Position>> GetPositions(CancellationToken cancellationToken);
}

/*
 * Declares an asynchronous login that takes an identifier and password and returns an
 * LkLoginResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Lk;

public interface ILkAuthClient
{
    Task<LkLoginResult> LoginAsync(string identifier, string password, CancellationToken cancellationToken = default);
}

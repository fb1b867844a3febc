/*
 * Declares synchronous save, load and clear operations for a stored email and token pair.
 */
namespace TradeSystem.Abstractions.Lk;

public interface ILkCredentialsStore
{
    void Save(string email, string token);
    LkStoredCredentials Load();
    void Clear();
}

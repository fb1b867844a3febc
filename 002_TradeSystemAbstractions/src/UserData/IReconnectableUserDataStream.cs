using System.Threading.Tasks;

namespace TradeSystem.Abstractions.UserData;

/// <summary>
/// Поток user data, который можно переподключить (например, при изменении API ключей).
/// </summary>
public interface IReconnectableUserDataStream
{
    /// <summary>ID биржи</summary>
    string ExchangeId { get; }
    
    /// <summary>
    /// Переподключиться к user data stream.
    /// </summary>
    Task ReconnectAsync();
}

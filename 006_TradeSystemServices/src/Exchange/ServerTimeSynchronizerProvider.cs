/*
 * Looks up a server time synchronizer by exchange id, ignoring case, and throws
 * KeyNotFoundException for an unknown id instead of returning null.
 */
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Exchange;

public sealed class ServerTimeSynchronizerProvider : IServerTimeSynchronizerProvider
{
    private readonly IReadOnlyDictionary<string, IServerTimeSynchronizer> _synchronizers;

    public ServerTimeSynchronizerProvider(
        IReadOnlyDictionary<string, IServerTimeSynchronizer> synchronizers)
    {
        // The input is copied into a case-insensitive dictionary; two input keys that differ only
        // by case make this copy throw.
        _synchronizers = new Dictionary<string, IServerTimeSynchronizer>(synchronizers, StringComparer.OrdinalIgnoreCase);
    }

    public IServerTimeSynchronizer Get(string exchangeId)
    {
        if (_synchronizers.TryGetValue(exchangeId, out var synchronizer))
        {
            return synchronizer;
        }

        throw new KeyNotFoundException($"Синхронизатор времени сервера не найден для биржи '{exchangeId}'.");
    }
}

using System.Collections.Concurrent;

namespace TradeSystem.Services.KuCoin.Classic.Common;

/// <summary>
/// Реестр сопоставления id для классического KuCoin: <see cref="KuCoinClassicIds"/> даёт
/// 64-битное представление exchangeOrderId, а по нему хранится clientOid.
/// </summary>
public sealed class KuCoinClassicOrderRegistry
{
    private readonly ConcurrentDictionary<long, string> _clientOids = new();

    public KuCoinClassicIds Ids { get; } = new();

    /// <summary>Регистрирует пару exchangeOrderId/clientOid. Возвращает 64-битную долгую форму
    /// exchangeOrderId для отчёта.</summary>
    public long Register(string exchangeOrderId, string? clientOid)
    {
        long idValue = Ids.Register(exchangeOrderId);
        // An existing clientOid for the same id is overwritten; a null or empty clientOid leaves
        // any earlier entry in place.
        if (idValue != 0 && !string.IsNullOrEmpty(clientOid))
            _clientOids[idValue] = clientOid!;
        return idValue;
    }

    public string? ClientOidOf(long orderId)
        => _clientOids.TryGetValue(orderId, out var cid) ? cid : null;
}

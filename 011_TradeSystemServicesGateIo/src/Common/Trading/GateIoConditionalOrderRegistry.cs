using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.GateIo.Common.Trading;

/// <summary>
/// Запоминает роль (PS/SL/TP) условных ордеров Gate по ключу «рынок:инструмент:id».
/// Ответы биржи по таким ордерам содержат только id, поэтому роль сводится по этому реестру.
/// Записи хранятся в <see cref="ITradingDataStorage"/> и сохраняются только при изменении.
/// </summary>
/// <remarks>
/// Информация о типе удаляется при закрытии/отмене условного ордера
/// (<see cref="Remove"/>) и прунится вместе со снимком открытых ордеров
/// (<see cref="PruneStale"/>), чтобы не расти бесконечно.
/// Хранилище не подключается при создании и может быть присоединено позже через
/// <see cref="Attach"/>.
/// </remarks>
public sealed class GateIoConditionalOrderRegistry
{
    private readonly ILogger<GateIoConditionalOrderRegistry> _logger;
    private readonly object _sync = new();

    private ITradingDataStorage? _storage;

    /// <param name="logger"> Инжектированный логгер провайдера. </param>
    public GateIoConditionalOrderRegistry(ILogger<GateIoConditionalOrderRegistry> logger) =>
        _logger = logger;

    /// <summary> Подключает хранилище состояния: записи читаются из него и
    /// сохраняются туда же. </summary>
    public void Attach(ITradingDataStorage storage)
    {
        lock (_sync)
            _storage = storage;
    }

    /// <summary> Запоминает тип активного ордера-инструкции. Тот же тип по тому же ключу
    /// не перезаписывается и не вызывает сохранение. </summary>
    public void Set(MarketType market, string symbol, long id, ActiveOrderKind kind)
    {
        // Ids of zero or below and the Regular kind are never recorded, so TryGet can only hand
        // back a real role.
        if (id <= 0 || kind == ActiveOrderKind.Regular)
            return;

        var key = MakeKey(market, symbol, id);
        var value = kind.ToString();
        var changed = false;
        ITradingDataStorage? storage;

        // The storage reference is captured under the lock and Save runs after it is released, so
        // a slow save never blocks readers.
        lock (_sync)
        {
            storage = _storage;
            if (storage != null)
            {
                var kinds = storage.CurrentData.GateIoConditionalOrderKinds;
                kinds.TryGetValue(key, out var existing);
                // A missing key leaves existing null, which never equals a kind name, so the first
                // Set for a key always counts as a change.
                changed = existing != value;
                if (changed)
                    kinds[key] = value;
            }
        }

        // Without attached storage the role is only logged and lost; nothing is buffered for a
        // later Attach.
        if (storage == null)
            _logger.LogWarning(
                "[Persistence] [GateIo] [ConditionalKind] Хранилище не подключено — {Key}={Kind} не сохранён",
                key, kind);
        else if (changed)
        {
            _logger.LogInformation("[Persistence] [GateIo] [ConditionalKind] Set {Key} = {Kind}", key, kind);
            storage.Save();
        }
    }

    /// <summary> Тип ордера-инструкции, если она запомнена реестром. </summary>
    public bool TryGet(MarketType market, string symbol, long id, out ActiveOrderKind kind)
    {
        lock (_sync)
        {
            if (_storage != null
                && _storage.CurrentData.GateIoConditionalOrderKinds.TryGetValue(
                    MakeKey(market, symbol, id), out var value)
                && Enum.TryParse(value, out kind))
            {
                return true;
            }
        }
        kind = ActiveOrderKind.Regular;
        return false;
    }

    /// <summary> Принадлежит ли id какому-нибудь запомненному условному ордеру рынка
    /// (независимо от инструмента). </summary>
    public bool IsConditional(MarketType market, long id)
    {
        // The key is "market:symbol:id", so a market prefix plus a ":id" suffix matches that id
        // under any symbol.
        var prefix = market + ":";
        // The leading colon keeps id 5 from matching a key that ends in ":15".
        var suffix = ":" + id;
        lock (_sync)
        {
            if (_storage == null)
                return false;

            foreach (var key in _storage.CurrentData.GateIoConditionalOrderKinds.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal)
                    && key.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary> Удаляет записи рынка с этим id (по любому инструменту) после
    /// закрытия/отмены/исполнения ордера. Сохраняет только фактическое изменение. </summary>
    public void Remove(MarketType market, long id)
    {
        if (id <= 0)
            return;

        var prefix = market + ":";
        var suffix = ":" + id;
        var changed = false;
        ITradingDataStorage? storage;
        lock (_sync)
        {
            storage = _storage;
            if (storage != null)
            {
                var kinds = storage.CurrentData.GateIoConditionalOrderKinds;
                // The keys are copied with ToList before removal, because removing entries while
                // enumerating the live key collection would throw.
                foreach (var key in kinds.Keys.Where(k =>
                    k.StartsWith(prefix, StringComparison.Ordinal)
                    && k.EndsWith(suffix, StringComparison.Ordinal))
                    .ToList())
                {
                    kinds.Remove(key);
                    changed = true;
                }
            }
        }

        if (changed)
        {
            _logger.LogInformation(
                "[Persistence] [GateIo] [ConditionalKind] Remove {Market} id={Id}", market, id);
            // changed is set only inside the branch where storage was non-null, so the
            // null-forgiving operator holds here.
            storage!.Save();
        }
    }

    /// <summary> Убирает записи рынка, id которых нет в переданном наборе (снимок с биржи),
    /// чтобы реестр не копил отменённые ордера. <paramref name="activeIds"/> — все открытые
    /// ордера рынка. Сохраняет только фактическое удаление. </summary>
    public void PruneStale(MarketType market, IReadOnlyCollection<long> activeIds)
    {
        // An empty activeIds set marks every entry of the market as stale and clears them all.
        var prefix = market + ":";
        var active = new HashSet<long>(activeIds);
        var removed = false;
        ITradingDataStorage? storage;

        lock (_sync)
        {
            storage = _storage;
            if (storage != null)
            {
                var kinds = storage.CurrentData.GateIoConditionalOrderKinds;
                var stale = new List<string>();
                foreach (var key in kinds.Keys)
                {
                    if (!key.StartsWith(prefix, StringComparison.Ordinal))
                        continue;

                    // The id is read after the last colon, so a symbol that contains colons still
                    // yields the right id.
                    var separator = key.LastIndexOf(':');
                    // Keys whose tail is not a number are skipped and left in place rather than
                    // pruned.
                    if (separator < 0 || !long.TryParse(key.AsSpan(separator + 1), out var id))
                        continue;

                    if (!active.Contains(id))
                        stale.Add(key);
                }

                foreach (var key in stale)
                {
                    kinds.Remove(key);
                    removed = true;
                }

                if (stale.Count > 0)
                {
                    _logger.LogInformation(
                        "[Persistence] [GateIo] [ConditionalKind] PruneStale {Market}: удалено {Count}",
                        market, stale.Count);
                }
            }
        }

        // Save runs outside the lock, just as in Set and Remove.
        if (removed)
            storage!.Save();
    }

    private static string MakeKey(MarketType market, string symbol, long id) =>
        $"{market}:{symbol}:{id}";
}

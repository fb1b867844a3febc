using System.Collections.Concurrent;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text.Json;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Services.Aster.Common.Dto;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Aster.Listings;

/// <summary>
/// Общая базовая реализация <see cref="IListingAnnouncementSource"/> для Aster Spot и USDT-M Futures.
///
/// Алгоритм (одинаков для обоих рынков — различается только путь exchangeInfo и маппинг):
/// <list type="bullet">
///   <item>
///     <b>Источник истины — REST exchangeInfo</b>: каждые
///     <see cref="RestPollInterval"/> сравниваем с предыдущим срезом, публикуем дельты.
///   </item>
///   <item>
///     <b>Прерывающий таймер для точного старта</b>: когда пара уже имеет
///     <see cref="Listing.ScheduledLaunchAt"/>, создаём конкретный <see cref="Timer"/>
///     на <c>(ScheduledLaunchAt - UtcNow)</c> и форсируем переключение
///     <see cref="ListingStatus.Upcoming"/> → <see cref="ListingStatus.Live"/> ровно
///     в этот момент. Без задержки, без ожидания следующего REST-тика.
///   </item>
/// </list>
///
/// Подрезервированные сценарии:
/// <list type="bullet">
///   <item>
///     <b>Жёсткий рестарт.</b> На старте <see cref="GetCurrentAsync"/> наполняет
///     <c>_known</c> и поднимает таймеры для всех уже наблюдаемых Upcoming.
///   </item>
///   <item>
///     <b>Дата запуска отсутствует.</b> Для пар без
///     <see cref="Listing.ScheduledLaunchAt"/> таймер не создаётся; переход
///     Upcoming → Live фиксируется только через дельту следующего REST-тика.
///   </item>
/// </list>
///
/// Реализации должны предоставить маппинг из <see cref="AsterSymbolDto"/> в
/// <see cref="Listing"/>, недоступный в базе, потому что фильтры и трактовка
/// временных полей жёстко привязаны к рынку.
/// </summary>
public abstract class AsterListingSourceBase : IListingAnnouncementSource, IDisposable
{
    /// <summary>
    /// Период REST-опроса exchangeInfo.
    /// </summary>
    protected static readonly TimeSpan RestPollInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Окно после даты запуска пары, в течение которого она считается Live.
    /// Более старые записи exchangeInfo отбрасываются.
    /// </summary>
    protected static readonly TimeSpan LiveListingWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Максимальная дальность таймера запуска: для более дальних дат таймер
    /// не создаётся, переход отслеживается только через REST.
    /// </summary>
    private static readonly TimeSpan MaxTimerLead = TimeSpan.FromDays(20);

    /// <summary>
    /// Подтипы TradFi, которые не идут в торговый скоуп.
    /// </summary>
    private static readonly string[] TradFiSubTypes = new[] { "STOCK", "ETF", "Commodities" };

    protected readonly HttpClient HttpClient;
    protected readonly ILogger Logger;

    private readonly Subject<ListingChange> _changes = new();
    /// <summary>
    /// Keys compare case-insensitively, so symbols differing only in letter case map to one entry
    /// and one timer.
    /// </summary>
    private readonly Dictionary<string, Listing> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _known only; timers live in a concurrent dictionary and are scheduled or cancelled
    /// inside and outside this lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds at most one one-shot launch timer per symbol; scheduling always disposes the previous
    /// timer for that key first.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Threading.Timer> _launchTimers = new();

    private System.Threading.Timer? _restTimer;
    /// <summary>
    /// Set without a lock, so concurrent first calls of GetCurrentAsync can each start a polling
    /// timer.
    /// </summary>
    private bool _backgroundStarted;
    private bool _disposed;

    /// <summary>Рынок, в котором работает источник. Реализации явно указывают значение.</summary>
    public abstract MarketType MarketType { get; }

    /// <summary>Человекочитаемое имя рынка для логов. Например "Spot", "USDT-Futures".</summary>
    protected abstract string MarketLabel { get; }

    /// <summary>API-path exchangeInfo. Различается между Spot и USDT-M Futures.</summary>
    protected abstract string ExchangeInfoPath { get; }

    /// <summary>
    /// Маппинг одной записи <see cref="AsterSymbolDto"/> в <see cref="Listing"/>
    /// либо <c>null</c>, если запись не в скоупе (например, устаревшая запись,
    /// неподходящий статус, неподдерживаемый ContractType).
    /// </summary>
    protected abstract Listing? MapToListing(AsterSymbolDto symbol, DateTime now);

    protected AsterListingSourceBase(HttpClient httpClient, ILogger logger)
    {
        HttpClient = httpClient;
        Logger = logger;
    }

    /// <summary>Идентификатор биржи.</summary>
    public string ExchangeId => "Aster";

    /// <summary>Источник сообщает о предстоящих листингах.</summary>
    public bool SupportsUpcoming => true;

    /// <summary>
    /// Дельты с приходом новых записей на стороне биржи:
    /// <list type="bullet">
    ///   <item>Новые пары (запись в <see cref="ListingChangeKind.Added"/> + планирование таймера для Upcoming).</item>
    ///   <item>Upcoming → Live по REST или по сработавшему таймеру.</item>
    ///   <item>Изменения <see cref="Listing.ScheduledLaunchAt"/> для существующих пар.</item>
    ///   <item>Исчезновение пар из exchangeInfo.</item>
    /// </list>
    /// </summary>
    public IObservable<ListingChange> Changes => _changes;

    /// <summary>
    /// Возвращает текущий срез пар. На первом вызове запускает
    /// фоновый REST-опрос; таймеры поднимаются на каждую Upcoming-пару с датой запуска.
    /// </summary>
    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        // The fetch runs before the lock is taken, so a failed request throws out of here and
        // leaves _known unchanged.
        var snapshot = await FetchRestSnapshotAsync(cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // Each call replaces the known set outright and publishes no deltas; later polls
            // compare against this snapshot.
            _known.Clear();
            foreach (var listing in snapshot)
            {
                _known[listing.Symbol.Value] = listing;
            }
        }

        // Поднимаем таймеры сразу — не ждём следующего REST-тика.
        foreach (var listing in snapshot)
        {
            if (listing.Status == ListingStatus.Upcoming && listing.ScheduledLaunchAt.HasValue)
            {
                // Timers are scheduled outside the lock; a poll tick running at the same time can
                // reschedule the same key, and the later call wins.
                ScheduleLaunchTimer(listing);
            }
        }

        if (!_backgroundStarted)
        {
            _backgroundStarted = true;
            // The first tick comes one full interval after this call, not immediately, because
            // this call has just fetched a snapshot.
            _restTimer = new System.Threading.Timer(
                OnRestTimer,
                state: null,
                dueTime: RestPollInterval,
                period: RestPollInterval);

            Logger.LogInformation(
                "[Service] [Aster] [Listings] [{Market}] REST polling started ({Interval}s)",
                MarketLabel, (int)RestPollInterval.TotalSeconds);
        }

        return snapshot;
    }

    private async Task<IReadOnlyList<Listing>> FetchRestSnapshotAsync(CancellationToken cancellationToken)
    {
        using var response = await HttpClient
            .GetAsync(ExchangeInfoPath, cancellationToken)
            .ConfigureAwait(false);

        // A non-success status throws here; in the background poll it is caught and logged, and
        // that tick is skipped.
        response.EnsureSuccessStatusCode();

        var info = JsonSerializer.Deserialize<AsterExchangeInfoDto>(
            await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

        // An empty or unparsable response returns an empty list; the background poll skips such a
        // tick instead of treating every known pair as missing.
        if (info is null || info.Symbols.Count == 0)
        {
            Logger.LogWarning(
                "[Service] [Aster] [Listings] [{Market}] REST snapshot пуст",
                MarketLabel);
            return Array.Empty<Listing>();
        }

        // One timestamp is shared by the whole batch, so every mapped pair gets the same "now".
        var now = DateTime.UtcNow;
        var result = new List<Listing>();
        foreach (var symbol in info.Symbols)
        {
            var listing = MapToListing(symbol, now);
            if (listing is not null)
            {
                result.Add(listing);
            }
        }

        return result;
    }

    /// <summary>
    /// Общие инварианты включения, не зависящие от рынка:
    /// quote = USDT, не подтип TradFi, не символ TEST*.
    /// </summary>
    protected static bool IsInScope(AsterSymbolDto symbol)
    {
        if (string.IsNullOrEmpty(symbol.Symbol)) return false;
        if (!string.Equals(symbol.QuoteAsset, "USDT", StringComparison.OrdinalIgnoreCase)) return false;
        if (symbol.Symbol.StartsWith("TEST", StringComparison.OrdinalIgnoreCase)) return false;

        if (symbol.UnderlyingSubType is not null)
        {
            foreach (var subType in symbol.UnderlyingSubType)
            {
                foreach (var excluded in TradFiSubTypes)
                {
                    if (string.Equals(subType, excluded, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Конвертация миллисекундной временной метки POSIX в <see cref="DateTime"/>
    /// в <see cref="DateTimeKind.Utc"/>. Возвращает <c>null</c> для отсутствующих,
    /// нулевых или отрицательных значений.
    /// </summary>
    protected static DateTime? ParseMs(long? ms)
    {
        // A value of zero counts as absent, so a 0 from the exchange never becomes the 1970 epoch.
        if (ms is null or <= 0) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).UtcDateTime;
    }

    // ------------------------------------------------------------------
    // Background loop: REST → delta publish
    // ------------------------------------------------------------------

    private void OnRestTimer(object? state)
    {
        if (_disposed) return;
        // Fire-and-forget: if a fetch takes longer than the interval, two polls can overlap and
        // apply deltas out of order.
        _ = RestPollOnceAsync();
    }

    private async Task RestPollOnceAsync()
    {
        try
        {
            var snapshot = await FetchRestSnapshotAsync(_cts.Token).ConfigureAwait(false);
            if (snapshot.Count == 0) return;
            ApplyDelta(snapshot);
        }
        catch (OperationCanceledException)
        {
            // shutdown
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex,
                "[Service] [Aster] [Listings] [{Market}] REST polling failure",
                MarketLabel);
        }
    }

    private void ApplyDelta(IReadOnlyList<Listing> incoming)
    {
        var changes = new List<ListingChange>();
        var incomingKeys = new HashSet<string>(
            incoming.Select(l => l.Symbol.Value),
            StringComparer.OrdinalIgnoreCase);

        lock (_sync)
        {
            foreach (var listing in incoming)
            {
                var key = listing.Symbol.Value;
                if (!_known.TryGetValue(key, out var previous))
                {
                    // A pair first seen as Live gets a FirstSeenLiveAt stamp if the mapping left
                    // it empty.
                    var withSeen = listing.Status == ListingStatus.Live
                        ? listing with { FirstSeenLiveAt = listing.FirstSeenLiveAt ?? DateTime.UtcNow }
                        : listing;
                    _known[key] = withSeen;
                    changes.Add(new ListingChange(ListingChangeKind.Added, withSeen));

                    if (withSeen.Status == ListingStatus.Upcoming)
                    {
                        ScheduleLaunchTimer(withSeen);
                    }
                    continue;
                }

                if (previous.Status != listing.Status)
                {
                    // The earlier FirstSeenLiveAt is carried over, so a pair moving back into Live
                    // keeps its first timestamp.
                    var withSeen = listing.Status == ListingStatus.Live
                        ? listing with { FirstSeenLiveAt = previous.FirstSeenLiveAt ?? DateTime.UtcNow }
                        : listing;
                    _known[key] = withSeen;
                    changes.Add(new ListingChange(
                        ListingChangeKind.StatusChanged, withSeen, PreviousStatus: previous.Status));

                    if (withSeen.Status != ListingStatus.Upcoming)
                    {
                        // Пара сменила статус самостоятельно — таймер больше не нужен.
                        CancelLaunchTimer(key);
                    }
                    else
                    {
                        // Пара вернулась в Upcoming — перепланируем таймер.
                        ScheduleLaunchTimer(withSeen);
                    }
                    continue;
                }

                // Статус тот же: проверяем, не обновилась ли дата листинга.
                if (previous.ScheduledLaunchAt != listing.ScheduledLaunchAt)
                {
                    _known[key] = listing;
                    changes.Add(new ListingChange(ListingChangeKind.ScheduleChanged, listing));

                    if (listing.Status == ListingStatus.Upcoming)
                    {
                        ScheduleLaunchTimer(listing);
                    }
                }
            }

            // Отсутствующие в новом снимке пары:
            // - Live → переводим в Delisted (+StatusChanged).
            // - остальные → удаляем (+Removed).
            foreach (var missingKey in _known.Keys.Where(k => !incomingKeys.Contains(k)).ToList())
            {
                var missing = _known[missingKey];
                CancelLaunchTimer(missingKey);

                // Only Live pairs stay as Delisted; a pair already Delisted that goes missing is
                // removed on the next pass.
                if (missing.Status == ListingStatus.Live)
                {
                    var delisted = missing with
                    {
                        Status = ListingStatus.Delisted,
                        ObservedAt = DateTime.UtcNow,
                    };
                    _known[missingKey] = delisted;
                    changes.Add(new ListingChange(
                        ListingChangeKind.StatusChanged, delisted, PreviousStatus: missing.Status));
                    continue;
                }

                _known.Remove(missingKey);
                changes.Add(new ListingChange(
                    ListingChangeKind.Removed, missing, PreviousStatus: missing.Status));
            }
        }

        // Changes are published after the lock is released, so subscribers cannot block the lock
        // or re-enter it.
        foreach (var change in changes)
        {
            _changes.OnNext(change);
        }
    }

    // ------------------------------------------------------------------
    // Per-symbol launch timer
    // ------------------------------------------------------------------

    private void ScheduleLaunchTimer(Listing listing)
    {
        var key = listing.Symbol.Value;
        CancelLaunchTimer(key);

        if (listing.ScheduledLaunchAt is not { } launchAt) return;

        var delay = launchAt - DateTime.UtcNow;
        // A launch time already past fires at once, so an overdue Upcoming pair is promoted on the
        // next thread-pool turn.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;

        // Таймер рассчитан на окно [0, MaxTimerLead]; более дальние даты
        // отслеживаются через REST.
        if (delay > MaxTimerLead)
        {
            Logger.LogDebug(
                "[Service] [Aster] [Listings] [{Market}] Дата запуска {Symbol} > 20 дней — полагаемся на REST",
                MarketLabel, key);
            return;
        }

        // The period is infinite, so the timer fires once; OnLaunchTimer removes and disposes it
        // afterwards.
        var timer = new System.Threading.Timer(_ => OnLaunchTimer(key), null, delay, Timeout.InfiniteTimeSpan);
        _launchTimers[key] = timer;
        Logger.LogInformation(
            "[Service] [Aster] [Listings] [{Market}] LaunchTime timer для {Symbol}: T-{Delay}",
            MarketLabel, key, delay);
    }

    private void CancelLaunchTimer(string key)
    {
        if (_launchTimers.TryRemove(key, out var timer))
        {
            timer.Dispose();
        }
    }

    private void OnLaunchTimer(string symbol)
    {
        if (_disposed) return;

        ListingChange? change = null;
        lock (_sync)
        {
            // The status is checked again under the lock, because a poll may already have moved
            // the pair out of Upcoming.
            if (_known.TryGetValue(symbol, out var current) && current.Status == ListingStatus.Upcoming)
            {
                var promoted = current with
                {
                    Status = ListingStatus.Live,
                    FirstSeenLiveAt = DateTime.UtcNow,
                    ObservedAt = DateTime.UtcNow,
                };
                _known[symbol] = promoted;
                change = new ListingChange(
                    ListingChangeKind.StatusChanged, promoted,
                    PreviousStatus: ListingStatus.Upcoming);
            }
        }

        if (change is not null)
        {
            Logger.LogInformation(
                "[Service] [Aster] [Listings] [{Market}] LaunchTime fired for {Symbol} — Upcoming→Live",
                MarketLabel, symbol);
            _changes.OnNext(change);
        }

        // Runs even when no promotion happened, so a timer never lingers after it has fired.
        CancelLaunchTimer(symbol);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _restTimer?.Dispose();
        foreach (var timer in _launchTimers.Values)
        {
            timer.Dispose();
        }
        _launchTimers.Clear();

        // Timers are disposed before the token is cancelled; an in-flight poll then ends with
        // OperationCanceledException.
        _cts.Cancel();
        _cts.Dispose();

        // Subscribers get OnCompleted before the subject is disposed, so no further OnNext calls
        // are made.
        _changes.OnCompleted();
        _changes.Dispose();
    }
}

/*
 * Caches account snapshots per exchange and market so that repeated reads within a caller-chosen
 * age reuse one REST result. GetAsync checks the stored entry under a single lock, then joins or
 * starts a shared fetch. When FetchAsync finishes, it removes itself from the in-flight map and
 * stores its result only if the key's generation is unchanged. Invalidate, ResetForExchangeAsync
 * and the credentials-changed handler drop entries and bump the generation of running fetches, so
 * those fetches discard their results.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Account;

/// <summary>
/// GetAccountInfo の短 TTL キャッシュ (UC-014)。
/// balance 表示と order submission の競合時に、submit 側がキャッシュ済みの balance を
/// 見ることで balance=0 race を回避する。
///
/// 設計:
///   - Key = (exchangeId, marketType)
///   - TTL 内はキャッシュ値を返す (REST 呼び出しを抑止)
///   - TTL 切れ時は REST 呼び出し、key のエントリを更新
///   - 並行取得は in-flight task を共有し、完了時は世代が一致する場合のみ保存する
///   - 無効化トークンで interleaving を防止 (invalidate 中の stale 書き込み)
/// </summary>
public sealed class AccountSnapshotCache : IActiveConnectionAwareReset, IDisposable
{
    /// <summary>
    /// Used only for entries whose snapshot is null, such as after a failed fetch; non-null entries
    /// use the caller's maxAge instead.
    /// </summary>
    private static readonly TimeSpan s_defaultTtl = TimeSpan.FromSeconds(5);

    private readonly GetAccountInfoUseCase _useCase;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AccountSnapshotCache> _logger;
    /// <summary>
    /// Guards only Dispose against unsubscribing twice; the other methods do not check it.
    /// </summary>
    private bool _disposed;

    private sealed class CacheEntry
    {
        public IAccountInfo? Snapshot { get; set; }
        public DateTime FetchedAtUtc { get; set; }
    }

    private readonly object _lock = new();
    /// <summary>
    /// Keys compare case-insensitively, so exchange ids that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one running fetch per key; every caller that misses the cache while it runs
    /// awaits the same task.
    /// </summary>
    private readonly Dictionary<string, Task<IAccountInfo?>> _inflight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped only for keys with a fetch in flight; a missing key counts as 0, and counts are never
    /// reset.
    /// </summary>
    private readonly Dictionary<string, int> _generations = new(StringComparer.OrdinalIgnoreCase);

    public AccountSnapshotCache(
        GetAccountInfoUseCase useCase,
        ICredentialStorage credentialStorage,
        ILogger<AccountSnapshotCache> logger)
    {
        _useCase = useCase;
        _credentialStorage = credentialStorage;
        _logger = logger;
        _credentialStorage.CredentialsChanged += OnCredentialsChanged;
    }

    /// <summary>
    /// キャッシュ key 構築。
    /// </summary>
    private static string Key(string exchangeId, MarketType marketType) =>
        $"{exchangeId}|{marketType}";

    /// <summary>
    /// キャッシュ済みまたは新規取得した IAccountInfo を返す。
    /// maxAge を超えている場合は REST で再取得する。
    /// In-flight 取得があれば再利用する。
    /// </summary>
    public async Task<IAccountInfo?> GetAsync(
        string exchangeId,
        MarketType marketType,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default)
    {
        var key = Key(exchangeId, marketType);
        Task<IAccountInfo?> task;

        lock (_lock)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                var age = DateTime.UtcNow - entry.FetchedAtUtc;
                // Example: with maxAge 30s, a null snapshot fetched 6s ago is fetched again, while
                // a non-null one of the same age is returned.
                var allowedAge = entry.Snapshot is null ? s_defaultTtl : maxAge;
                if (age <= allowedAge)
                {
                    _logger.LogDebug("Snapshot cache hit for {Key}: age={Age:F2}s snapshotNonNull={IsSnapshot}",
                        key, age.TotalSeconds, entry.Snapshot != null);
                    return entry.Snapshot;
                }
            }

            if (!_inflight.TryGetValue(key, out task!))
            {
                // The generation is read under the same lock that Invalidate takes, so any
                // invalidation after this point makes this fetch skip its write.
                var generation = _generations.TryGetValue(key, out var currentGeneration) ? currentGeneration : 0;
                _logger.LogDebug("Starting fresh account fetch for key={Key} generation={Generation}", key, generation);
                task = FetchAsync(key, exchangeId, marketType, generation);
                _inflight[key] = task;
            }
        }

        // WaitAsync cancels only this caller's wait; the shared fetch keeps running and still
        // fills the cache. Use-case failures are caught in FetchAsync, so they reach callers as
        // null rather than as exceptions.
        return await task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IAccountInfo?> FetchAsync(
        string key, string exchangeId, MarketType marketType, int generation)
    {
        IAccountInfo? result = null;
        try
        {
            // 呼び出し元は lock を保持したまま FetchAsync を呼び、戻り値を `_inflight[key]` に登録する。
            // 取得が同期的に完了すると、`finally` の `_inflight.Remove(key)` が登録前に
            // (再入可能な lock の内側で) 実行され、登録された Task が削除されないまま残る。
            // Task.Yield で残りの処理を非同期に回し、Remove が登録後に行われるようにする。
            await Task.Yield();

            // The task is shared, so one caller's cancellation must not abort it for the other
            // waiters.
            result = await _useCase.Execute(exchangeId, marketType, cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On failure the result stays null, and the finally block stores that null like any
            // other result, so it expires after the 5 second default.
            _logger.LogWarning(ex, "Account fetch failed for key={Key}; using cached value", key);
        }
        finally
        {
            lock (_lock)
            {
                // The task is removed even when its write is skipped, so the next GetAsync starts
                // a new fetch instead of rejoining this one.
                _inflight.Remove(key);
                var current = _generations.TryGetValue(key, out var g) ? g : 0;
                if (current == generation)
                {
                    _entries[key] = new CacheEntry { Snapshot = result, FetchedAtUtc = DateTime.UtcNow };
                }
                else
                {
                    _logger.LogDebug(
                        "Skipping stale account write for key={Key} (captured gen={Captured}, current gen={Current}); rebuild will fetch fresh",
                        key, generation, current);
                }
            }
        }
        return result;
    }

    public void Invalidate(string exchangeId)
    {
        var prefix = exchangeId + "|";
        lock (_lock)
        {
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary would throw. The "exchangeId|" prefix matches every market type of that
            // exchange.
            foreach (var key in _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _entries.Remove(key);
            }
            foreach (var key in _inflight.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // A fetch that starts later captures the raised value, so its own write still
                // succeeds.
                _generations[key] = (_generations.TryGetValue(key, out var g) ? g : 0) + 1;
            }
        }
        _logger.LogInformation("Invalidated account cache for exchange={ExchangeId}", exchangeId);
    }

    /// <summary>認証情報変更時に全キャッシュを無効化する。</summary>
    private void OnCredentialsChanged()
    {
        lock (_lock)
        {
            // Unlike Invalidate, this clears every exchange and bumps every in-flight key.
            _entries.Clear();
            foreach (var key in _inflight.Keys.ToList())
            {
                _generations[key] = (_generations.TryGetValue(key, out var g) ? g : 0) + 1;
            }
        }
        _logger.LogInformation("Cleared account cache and invalidated generations due to credentials change");
    }

    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Invalidation is synchronous, so the returned task is already complete.
        Invalidate(exchangeId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Credential storage イベント購読を解除する。
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Removes the handler, so the storage no longer holds a reference to this cache through
        // the event; cached data is left as is.
        _credentialStorage.CredentialsChanged -= OnCredentialsChanged;
    }
}

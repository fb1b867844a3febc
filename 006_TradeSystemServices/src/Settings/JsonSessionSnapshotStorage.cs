/*
 * Keeps balance snapshots in memory, keyed by exchange and market type, and mirrors them to one
 * indented camelCase JSON file under local application data. The first Load fills the cache from
 * the file, and later Loads return copies of it. Save, Remove and Clear change the cache and then
 * rewrite the whole file through SaveToFile. A one-permit semaphore serializes cache changes and
 * file I/O.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using static c.hy;

namespace TradeSystem.Services.Settings;

public sealed class JsonSessionSnapshotStorage : ISessionSnapshotStorage
{
    private readonly string _filePath;

    private readonly ILogger<JsonSessionSnapshotStorage> _logger;

    /// <summary>
    /// One permit makes this a non-reentrant mutex, so a method already holding it must not call
    /// Load, which takes it too.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Null means the file has not been read yet; Remove relies on this to skip writing before any
    /// load.
    /// </summary>
    private Dictionary<string, BalanceSnapshot>? _cache;

    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public JsonSessionSnapshotStorage(ILogger<JsonSessionSnapshotStorage> logger)
    {
        _logger = logger;
        string obj = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), cam());

        // Creating the folder up front keeps later writes from failing on a missing directory, and
        // it does nothing if the folder already exists.
        Directory.CreateDirectory(obj);
        _filePath = Path.Combine(obj, cgs());
    }

    public async Task<IReadOnlyList<BalanceSnapshot>> Load()
    {
        await _lock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (_cache != null)
            {
                // ToList copies the values, so a caller iterating the result is not affected by
                // later Save or Remove calls.
                return _cache.Values.ToList();
            }

            // The cache is set before the file check, so a missing file still counts as loaded and
            // is not checked again.
            _cache = new Dictionary<string, BalanceSnapshot>();
            if (!File.Exists(_filePath))
            {
                return Array.Empty<BalanceSnapshot>();
            }

            string text = await File.ReadAllTextAsync(_filePath).ConfigureAwait(continueOnCapturedContext: false);
            List<BalanceSnapshot>? list = JsonSerializer.Deserialize<List<BalanceSnapshot>>(text, _jsonOptions);
            if (list != null)
            {
                foreach (BalanceSnapshot item in list)
                {
                    string key = BuildKey(item.ExchangeId, item.MarketType);
                    // Entries that share an exchange and market type collapse into one, and the
                    // last one in the file wins.
                    _cache[key] = item;
                }

                _logger.LogDebug(cug(), _filePath, list.Count);
            }

            return _cache.Values.ToList();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, cuh(), _filePath);
            // After any read or parse failure, the cache is empty but counts as loaded, so the
            // next Save rewrites the file with only the new snapshot.
            _cache = new Dictionary<string, BalanceSnapshot>();
            return Array.Empty<BalanceSnapshot>();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Save(BalanceSnapshot snapshot)
    {
        if (_cache == null)
        {
            // This runs before taking the lock because Load acquires the same non-reentrant
            // semaphore.
            await Load().ConfigureAwait(continueOnCapturedContext: false);
        }

        await _lock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // Load runs first when Save comes before it, so the file contents already persisted
            // are kept in the cache and written back.
            _cache = _cache ?? new Dictionary<string, BalanceSnapshot>();
            string key = BuildKey(snapshot.ExchangeId, snapshot.MarketType);
            _cache[key] = snapshot;
            await SaveToFile().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Remove(string exchangeId, string marketType)
    {
        await _lock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            if (_cache == null)
            {
                // Without a prior Load the file is left unchanged, so a removal made before
                // loading has no effect on disk.
                return;
            }

            string key = BuildKey(exchangeId, marketType);
            _cache.Remove(key);
            await SaveToFile().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Clear()
    {
        await _lock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            _cache = new Dictionary<string, BalanceSnapshot>();
            // This writes an empty JSON array, replacing whatever the file held.
            await SaveToFile().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task SaveToFile()
    {
        // Callers must hold the lock. Errors are logged and swallowed, so after a failed write the
        // cache can differ from disk.
        try
        {
            List<BalanceSnapshot> list = _cache?.Values.ToList() ?? new List<BalanceSnapshot>();
            string contents = JsonSerializer.Serialize(list, _jsonOptions);
            await File.WriteAllTextAsync(_filePath, contents).ConfigureAwait(continueOnCapturedContext: false);
            _logger.LogDebug(cui(), _filePath, list.Count);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, cuj(), _filePath);
        }
    }

    private static string BuildKey(string exchangeId, string marketType)
    {
        // The key joins the two parts with a separator from a helper, and it is used only inside
        // the cache, since the file stores just the list of snapshots.
        return exchangeId + ccp() + marketType;
    }
}

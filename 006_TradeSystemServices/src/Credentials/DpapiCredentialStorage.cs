/*
 * Keeps one credentials entry per exchange in a user-scoped encrypted file and answers save, get,
 * delete, exists and list calls from an in-memory dictionary. The first call loads the file into
 * that dictionary, and every later call works on the same dictionary. Save and Delete write the
 * whole set back by serializing all records to JSON and encrypting them with DPAPI. Each public
 * method holds the semaphore for its whole read-modify-write. CredentialsChanged is raised only
 * after the semaphore is released and only when the write succeeded, and each record carries a
 * type name so the matching credentials subclass comes back on read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Credentials;

/// <summary>
/// Хранилище учётных данных бирж (одна запись на биржу): файл
/// %LocalAppData%\TradeSystem\credentials.dat, зашифрованный DPAPI текущего пользователя,
/// как и сессия личного кабинета (<c>DpapiLkCredentialsStore</c>).
/// Ключ записи — ExchangeId без учёта регистра; повторный Save заменяет запись.
/// </summary>
public sealed class DpapiCredentialStorage : ICredentialStorage
{
    private const string FileName = "credentials.dat";

    /// <summary>
    /// Enums such as MarketType are written as their names, so the file holds strings rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<DpapiCredentialStorage> _logger;
    private readonly string _filePath;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first LoadNoLock; after that the same dictionary is handed to every caller
    /// and is edited in place by Save and Delete.
    /// </summary>
    private Dictionary<string, CredentialRecord>? _cache;

    /// <summary>
    /// Raised outside the semaphore, so a handler may call back into this storage without blocking
    /// on it.
    /// </summary>
    public event Action? CredentialsChanged;

    public DpapiCredentialStorage(ILogger<DpapiCredentialStorage> logger)
    {
        _logger = logger;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        _filePath = Path.Combine(dir, FileName);
    }

    public async Task<bool> Save(ExchangeCredentials credentials)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var records = LoadNoLock();
            // The indexer adds or replaces; the change is made on the cached dictionary before it
            // is written out, and a write failure makes Save return false.
            records[credentials.ExchangeId] = CredentialRecord.From(credentials);
            if (!PersistNoLock(records))
                return false;
        }
        finally
        {
            _lock.Release();
        }

        _logger.LogInformation("Учётные данные сохранены: {ExchangeId}", credentials.ExchangeId);
        CredentialsChanged?.Invoke();
        return true;
    }

    public async Task<ExchangeCredentials?> Get(string exchangeId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            return LoadNoLock().TryGetValue(exchangeId, out var record) ? record.ToCredentials() : null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> Delete(string exchangeId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var records = LoadNoLock();
            // Returns false both when no entry exists for the id and when the rewritten file
            // cannot be saved; in either case no event fires.
            if (!records.Remove(exchangeId) || !PersistNoLock(records))
                return false;
        }
        finally
        {
            _lock.Release();
        }

        _logger.LogInformation("Учётные данные удалены: {ExchangeId}", exchangeId);
        CredentialsChanged?.Invoke();
        return true;
    }

    public async Task<bool> Exists(string exchangeId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            return LoadNoLock().ContainsKey(exchangeId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<string>> GetAllExchangeIds()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Copies the keys, so the caller's list does not change with later saves or deletes.
            return LoadNoLock().Keys.ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads the file once; a missing or unreadable file counts as empty.
    /// </summary>
    private Dictionary<string, CredentialRecord> LoadNoLock()
    {
        if (_cache != null)
            return _cache;

        // The cache is assigned before the read, so if decryption or parsing throws, the empty
        // dictionary stays as the cache and this instance does not read the file again.
        _cache = new Dictionary<string, CredentialRecord>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_filePath))
            {
                // With no extra entropy and CurrentUser scope, only the same Windows user account
                // can decrypt the file.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
                var records = JsonSerializer.Deserialize<List<CredentialRecord>>(Encoding.UTF8.GetString(plain), JsonOptions);
                // A null deserialization result counts as no records; a later record with the same
                // id, in any letter case, overwrites an earlier one.
                foreach (var record in records ?? new List<CredentialRecord>())
                    _cache[record.ExchangeId] = record;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DpapiCredentialStorage: failed to load {Path}", _filePath);
        }

        return _cache;
    }

    private bool PersistNoLock(Dictionary<string, CredentialRecord> records)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Only the values are written, as a JSON array; on load the keys are rebuilt from each
            // record's ExchangeId.
            var json = JsonSerializer.Serialize(records.Values.ToList(), JsonOptions);
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_filePath, encrypted);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DpapiCredentialStorage: failed to save {Path}", _filePath);
            return false;
        }
    }

    /// <summary>
    /// One stored entry; Kind names the credentials class, so the passphrase or wallet address of
    /// the exchanges that need one comes back in the same class.
    /// </summary>
    private sealed class CredentialRecord
    {
        public string Kind { get; set; } = string.Empty;
        public string ExchangeId { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string SecretKey { get; set; } = string.Empty;
        public string? Passphrase { get; set; }
        public string? WalletAddress { get; set; }
        public List<MarketType> ValidMarketTypes { get; set; } = new();

        /// <summary>
        /// Kind stores the runtime type name, for example OkxCredentials, which ToCredentials
        /// matches with nameof; Passphrase and WalletAddress stay null for classes that do not have
        /// them.
        /// </summary>
        public static CredentialRecord From(ExchangeCredentials credentials) => new()
        {
            Kind = credentials.GetType().Name,
            ExchangeId = credentials.ExchangeId,
            ApiKey = credentials.ApiKey,
            SecretKey = credentials.SecretKey,
            Passphrase = credentials switch
            {
                OkxCredentials okx => okx.Passphrase,
                BitgetCredentials bitget => bitget.Passphrase,
                KuCoinCredentials kuCoin => kuCoin.Passphrase,
                _ => null
            },
            WalletAddress = credentials switch
            {
                AsterCredentials aster => aster.WalletAddress,
                HyperliquidCredentials hyperliquid => hyperliquid.WalletAddress,
                _ => null
            },
            ValidMarketTypes = credentials.ValidMarketTypes.ToList(),
        };

        /// <summary>
        /// An unrecognized Kind yields a plain ExchangeCredentials, and a missing passphrase or
        /// wallet address becomes an empty string.
        /// </summary>
        public ExchangeCredentials ToCredentials() => Kind switch
        {
            nameof(OkxCredentials) => new OkxCredentials(ExchangeId, ApiKey, SecretKey, Passphrase ?? string.Empty, ValidMarketTypes),
            nameof(BitgetCredentials) => new BitgetCredentials(ExchangeId, ApiKey, SecretKey, Passphrase ?? string.Empty, ValidMarketTypes),
            nameof(KuCoinCredentials) => new KuCoinCredentials(ExchangeId, ApiKey, SecretKey, Passphrase ?? string.Empty, ValidMarketTypes),
            nameof(AsterCredentials) => new AsterCredentials(ExchangeId, ApiKey, SecretKey, WalletAddress ?? string.Empty, ValidMarketTypes),
            nameof(HyperliquidCredentials) => new HyperliquidCredentials(ExchangeId, ApiKey, SecretKey, WalletAddress ?? string.Empty, ValidMarketTypes),
            _ => new ExchangeCredentials(ExchangeId, ApiKey, SecretKey, ValidMarketTypes),
        };
    }
}

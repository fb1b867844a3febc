/*
 * Keeps named exchange connections in one JSON file under the local application data folder,
 * encrypting the API key, secret and passphrase with the injected PIN encryption service before
 * they reach disk and decrypting them only when credentials are requested. An in-memory list is
 * the cache: the first read loads it from the file, or starts it empty when the file is missing or
 * unreadable. Every change edits the cached entries and then rewrites the whole file. A one-slot
 * semaphore serializes loading and all writes, while reads that find the cache already filled use
 * it without taking the lock. The records handed out carry metadata and a key preview, not the
 * encrypted fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Security;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Settings;

/// <summary>
/// 基于 JSON 文件的具名连接存储（支持多交易所共存 + PIN 加密）。
///
/// <para>
/// 所有连接聚合到单个 JSON 文件中：
///   - 每组连接独立 ID，支持同一交易所多组
///   - IsActive 标记当前启用的连接，同一交易所下只有一个活跃连接
///   - 所有敏感字段用 IPinEncryptionService 加密
/// </para>
/// </summary>
public sealed class JsonNamedConnectionStorage : INamedConnectionStorage
{
    private readonly string _filePath;
    private readonly ILogger<JsonNamedConnectionStorage> _logger;
    private readonly IPinEncryptionService _encryptionService;

    /// <summary>
    /// Null until the first load; after that it is the working copy, and SaveAsync writes exactly
    /// what it holds.
    /// </summary>
    private List<ConnectionJsonModel>? _cache;
    /// <summary>
    /// A count of one makes this a mutex that is not reentrant, so methods already holding it call
    /// EnsureCacheLoaded instead of LoadAsync, which would wait on it again and never return.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Camel-case property names and camel-case enum strings define the file's shape, so changing
    /// these options changes how existing files are read back.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public JsonNamedConnectionStorage(
        ILogger<JsonNamedConnectionStorage> logger,
        IPinEncryptionService encryptionService)
    {
        _logger = logger;
        _encryptionService = encryptionService;

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        // CreateDirectory does nothing when the folder exists; it runs here so later writes have a
        // folder to land in.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "connections.json");
    }

    // ─── INamedConnectionStorage 实现 ──────────────────────────────────

    public async Task<IReadOnlyList<NamedConnection>> GetAll()
    {
        var data = await LoadAsync().ConfigureAwait(false);
        return data.Select(ToNamedConnection).ToList();
    }

    public async Task<ExchangeCredentials?> GetCredentials(string connectionId)
    {
        var data = await LoadAsync().ConfigureAwait(false);
        var model = data.FirstOrDefault(x => x.Id == connectionId);
        // An unknown id and a decryption failure both give null, so callers cannot tell them
        // apart.
        if (model is null) return null;

        try
        {
            var decryptedKey = DecryptField(model.EncryptedApiKey);
            var decryptedSecret = DecryptField(model.EncryptedSecretKey);
            // A stored empty string means no passphrase; BuildCredentials turns the null back into
            // an empty string for OKX and Bitget.
            var decryptedPass = !string.IsNullOrEmpty(model.EncryptedPassphrase)
                ? DecryptField(model.EncryptedPassphrase)
                : null;

            var creds = BuildCredentials(model.ExchangeId, decryptedKey, decryptedSecret, decryptedPass);
            // Market types come from the stored model because the credential constructors do not
            // take them.
            creds.SetValidMarketTypes(model.ValidMarketTypes);
            return creds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解密连接凭证失败 ConnectionId={Id}", connectionId);
            return null;
        }
    }

    public async Task Add(NamedConnection connection, ExchangeCredentials credentials)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);

            var passphrase = GetPassphrase(credentials);
            // The caller's IsActive is stored as given and other connections of the same exchange
            // keep their flags; only SetActive clears them. An existing entry with the same Id is
            // not replaced.
            var model = new ConnectionJsonModel
            {
                Id = connection.Id,
                Name = connection.Name,
                ExchangeId = connection.ExchangeId,
                IsActive = connection.IsActive,
                ApiKeyPreview = connection.ApiKeyPreview,
                EncryptedApiKey = EncryptField(credentials.ApiKey),
                EncryptedSecretKey = EncryptField(credentials.SecretKey),
                EncryptedPassphrase = !string.IsNullOrEmpty(passphrase)
                    ? EncryptField(passphrase)
                    : string.Empty,
                ValidMarketTypes = connection.ValidMarketTypes.ToList(),
                CreatedAt = connection.CreatedAt,
                IsDemo = connection.IsDemo
            };

            // The cache changes before the save, so if SaveAsync throws, the entry stays in memory
            // without being on disk.
            _cache!.Add(model);
            await SaveAsync().ConfigureAwait(false);

            _logger.LogInformation("已添加具名连接 Name={Name} ExchangeId={ExchangeId}",
                connection.Name, connection.ExchangeId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Update(string connectionId, string newName, ExchangeCredentials newCredentials)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);

            var model = _cache!.FirstOrDefault(x => x.Id == connectionId);
            // An unknown id returns without writing anything.
            if (model is null) return;

            model.Name = newName;
            // The preview is recomputed from the new key, whereas Add takes it from the caller's
            // connection.
            model.ApiKeyPreview = MaskKey(newCredentials.ApiKey);
            model.EncryptedApiKey = EncryptField(newCredentials.ApiKey);
            model.EncryptedSecretKey = EncryptField(newCredentials.SecretKey);
            var passphrase = GetPassphrase(newCredentials);
            model.EncryptedPassphrase = !string.IsNullOrEmpty(passphrase)
                ? EncryptField(passphrase)
                : string.Empty;
            // Here market types come from the credentials; Add takes them from the connection
            // instead.
            model.ValidMarketTypes = newCredentials.ValidMarketTypes.ToList();

            await SaveAsync().ConfigureAwait(false);
            _logger.LogInformation("已更新具名连接 Name={Name} ConnectionId={Id}", newName, connectionId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task Delete(string connectionId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            var removed = _cache!.RemoveAll(x => x.Id == connectionId);
            // The file is rewritten only when at least one entry matched.
            if (removed > 0)
            {
                await SaveAsync().ConfigureAwait(false);
                _logger.LogInformation("已删除具名连接 ConnectionId={Id}", connectionId);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetActive(string connectionId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            var model = _cache!.FirstOrDefault(x => x.Id == connectionId);
            if (model is null) return;

            // 将同一交易所下的所有连接标记为非活跃
            foreach (var m in _cache.Where(x => x.ExchangeId == model.ExchangeId))
            {
                m.IsActive = false;
            }

            model.IsActive = true;
            await SaveAsync().ConfigureAwait(false);

            _logger.LogInformation("已切换活跃连接 Name={Name} ExchangeId={ExchangeId}",
                model.Name, model.ExchangeId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetAllInactive(string exchangeId)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            var modified = false;
            foreach (var m in _cache!.Where(x => x.ExchangeId == exchangeId && x.IsActive))
            {
                m.IsActive = false;
                modified = true;
            }
            // Nothing is written when no entry for that exchange was active.
            if (modified) await SaveAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> HasAny()
    {
        var connections = await LoadAsync().ConfigureAwait(false);
        return connections.Count > 0;
    }

    public async Task MigrateFromLegacyAsync(ICredentialStorage legacyStorage)
    {
        // The file's existence alone decides whether migration runs, so it happens at most once
        // per file.
        if (File.Exists(_filePath))
        {
            _logger.LogDebug("连接存储文件已存在，跳过迁移");
            return;
        }

        _logger.LogInformation("开始从旧凭证存储迁移数据到具名连接存储");

        var exchangeIds = await legacyStorage.GetAllExchangeIds().ConfigureAwait(false);
        if (exchangeIds.Count == 0)
        {
            // With nothing to migrate, an empty list is still written so the file exists and later
            // calls skip migration; this replaces any list already cached.
            await _lock.WaitAsync().ConfigureAwait(false);
            try
            {
                _cache = new List<ConnectionJsonModel>();
                await SaveAsync().ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
            return;
        }

        foreach (var exchangeId in exchangeIds)
        {
            var credentials = await legacyStorage.Get(exchangeId).ConfigureAwait(false);
            // Exchanges whose legacy credentials come back null are skipped without a log entry.
            if (credentials is null) continue;

            // Each migrated entry is marked active, and there is one per exchange id returned by
            // the legacy store; IsDemo is left at false.
            var model = new NamedConnection
            {
                Id = Guid.NewGuid().ToString(),
                Name = "已保存连接",
                ExchangeId = exchangeId,
                IsActive = true,
                ApiKeyPreview = MaskKey(credentials.ApiKey),
                ValidMarketTypes = credentials.ValidMarketTypes,
                CreatedAt = DateTime.UtcNow
            };

            // Add takes the lock itself, so this loop holds none; each Add saves, so the file
            // exists after the first one.
            await Add(model, credentials).ConfigureAwait(false);
            _logger.LogInformation("已迁移交易所 {ExchangeId} 的凭证", exchangeId);
        }
    }

    // ─── 私有方法 ─────────────────────────────────────────────────────

    private async Task<List<ConnectionJsonModel>> LoadAsync()
    {
        // Lock-free fast path; once the lock is held, EnsureCacheLoaded checks the cache again, so
        // a load another caller finished meanwhile is not repeated.
        if (_cache is not null) return _cache;

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            return _cache!;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task EnsureCacheLoaded()
    {
        if (_cache is not null) return;
        // A missing file gives an empty list that is not written until the first change.
        if (!File.Exists(_filePath))
        {
            _cache = new List<ConnectionJsonModel>();
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_filePath).ConfigureAwait(false);
            // A file holding the JSON literal null deserializes to null and is replaced by an
            // empty list.
            _cache = JsonSerializer.Deserialize<List<ConnectionJsonModel>>(json, _jsonOptions)
                     ?? new List<ConnectionJsonModel>();

            _logger.LogDebug("已加载 {Count} 个具名连接", _cache.Count);
        }
        catch (Exception ex)
        {
            // A corrupt file falls back to an empty list; the next change then overwrites the file
            // with only what is added afterward.
            _logger.LogError(ex, "加载连接文件失败，使用空列表 Path={Path}", _filePath);
            _cache = new List<ConnectionJsonModel>();
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // The whole list is serialized each time, so every save rewrites the full file.
            var json = JsonSerializer.Serialize(_cache, _jsonOptions);
            await File.WriteAllTextAsync(_filePath, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "保存连接文件失败 Path={Path}", _filePath);
            // Rethrown so the caller sees the failure; the caller's finally still releases the
            // lock.
            throw;
        }
    }

    private static NamedConnection ToNamedConnection(ConnectionJsonModel m) => new()
    {
        Id = m.Id,
        Name = m.Name,
        ExchangeId = m.ExchangeId,
        IsActive = m.IsActive,
        ApiKeyPreview = m.ApiKeyPreview,
        ValidMarketTypes = new HashSet<Core.Common.MarketType>(m.ValidMarketTypes),
        CreatedAt = m.CreatedAt,
        IsDemo = m.IsDemo
    };

    /// <summary>从凭证实体中提取 Passphrase（仅 OKX/Bitget 有）</summary>
    private static string? GetPassphrase(ExchangeCredentials credentials) =>
        credentials is OkxCredentials okx ? okx.Passphrase :
        credentials is BitgetCredentials bitget ? bitget.Passphrase :
        null;

    /// <summary>根据交易所 ID 创建对应类型的凭证实体</summary>
    private static ExchangeCredentials BuildCredentials(
        string exchangeId,
        string apiKey,
        string secretKey,
        string? passphrase)
    {
        // Exchange ids match OKX or Bitget ignoring case; any other exchange gets base credentials
        // and the passphrase is dropped.
        return exchangeId switch
        {
            var id when string.Equals(id, Core.Common.ExchangeIds.Okx, StringComparison.OrdinalIgnoreCase)
                => new OkxCredentials(exchangeId, apiKey, secretKey, passphrase ?? string.Empty),
            var id when string.Equals(id, Core.Common.ExchangeIds.Bitget, StringComparison.OrdinalIgnoreCase)
                => new BitgetCredentials(exchangeId, apiKey, secretKey, passphrase ?? string.Empty),
            _ => new ExchangeCredentials(exchangeId, apiKey, secretKey)
        };
    }

    private string EncryptField(string value) => _encryptionService.Encrypt(value);

    private string DecryptField(string value) => _encryptionService.Decrypt(value);

    /// <summary>
    /// For example "abcdefgh" becomes "abcd****"; a key of four characters or fewer is returned
    /// unchanged, so its preview is the full key.
    /// </summary>
    private static string MaskKey(string apiKey) =>
        apiKey.Length > 4 ? apiKey[..4] + "****" : apiKey;

    // ─── DTO ──────────────────────────────────────────────────────────

    private sealed class ConnectionJsonModel
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ExchangeId { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string ApiKeyPreview { get; set; } = string.Empty;
        public string EncryptedApiKey { get; set; } = string.Empty;
        public string EncryptedSecretKey { get; set; } = string.Empty;
        /// <summary>
        /// Empty means the connection has no passphrase; otherwise it holds the encrypted value.
        /// </summary>
        public string EncryptedPassphrase { get; set; } = string.Empty;
        public List<Core.Common.MarketType> ValidMarketTypes { get; set; } = new();
        public DateTime CreatedAt { get; set; }
        public bool IsDemo { get; set; }
    }
}

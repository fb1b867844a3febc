/*
 * Caches Gate.io USDT futures contract sizes by contract name. The map is filled either by callers
 * through Seed and SeedAll, or by EnsureLoadedAsync, which downloads the public contracts list. A
 * download happens only when the last successful load or non-empty seed is at least six hours old,
 * and concurrent callers share one download in flight. GetOrDefault reads the map without waiting
 * and answers 1 for a contract it does not know.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Lazy-кэш размеров фьючерсных контрактов Gate.io (открытый <c>/futures/usdt/contracts</c>).
/// Размер берётся из quanto_multiplier; до загрузки (и для неизвестных символов) берётся fallback 1.
/// </summary>
public sealed class GateIoContractSizeCache
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, decimal> _sizes = new(StringComparer.Ordinal);
    /// <summary>
    /// Contract names already warned about in GetOrDefault. Only the keys matter, and the byte
    /// value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _warned = new(StringComparer.Ordinal);
    private readonly HttpClient _httpClient;
    private readonly ILogger<GateIoContractSizeCache> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// The download in flight, shared by concurrent EnsureLoadedAsync callers. It is set and
    /// cleared only under _sync, and LoadAsync clears it however it ends.
    /// </summary>
    private Task? _loading;
    /// <summary>
    /// Time of the last successful load or non-empty SeedAll. MinValue means never, which makes
    /// IsLoaded false and lets the first EnsureLoadedAsync start a download at once.
    /// </summary>
    private DateTime _loadedAtUtc = DateTime.MinValue;

    public GateIoContractSizeCache(HttpClient httpClient, ILogger<GateIoContractSizeCache> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public bool IsLoaded => _loadedAtUtc != DateTime.MinValue;

    public void Seed(string contract, decimal contractSize)
    {
        // Empty names and sizes of zero or less are ignored, so a bad seed cannot overwrite a good
        // size. A seed does not change the load time.
        if (!string.IsNullOrEmpty(contract) && contractSize > 0)
            _sizes[contract] = contractSize;
    }

    public void SeedAll(IEnumerable<KeyValuePair<string, decimal>> sizes)
    {
        var count = 0;
        foreach (var pair in sizes)
        {
            if (string.IsNullOrEmpty(pair.Key) || pair.Value <= 0)
                continue;
            _sizes[pair.Key] = pair.Value;
            count++;
        }
        // Only a seed that stored at least one size counts as a load. An empty or all-invalid list
        // leaves the next EnsureLoadedAsync free to download.
        if (count > 0)
        {
            _loadedAtUtc = DateTime.UtcNow;
            _logger.LogInformation("[Service] [GateIo] [ContractSize] Заполнено из сервиса инструментов: {Count} контрактов", count);
        }
    }

    public async Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        // Fast path without the lock: while the data is under six hours old nothing is awaited.
        // The check is repeated under the lock because another caller may be loading at the same
        // moment.
        if (DateTime.UtcNow - _loadedAtUtc < RefreshInterval)
            return;

        Task loading;
        lock (_sync)
        {
            // Another caller may have finished a load between the first check and taking the lock,
            // so the age is checked again here.
            if (DateTime.UtcNow - _loadedAtUtc < RefreshInterval)
                return;
            // A download starts only if none is running, and later callers await the same Task.
            // This keeps concurrent callers to one HTTP request at a time.
            _loading ??= LoadAsync();
            loading = _loading;
        }

        try
        {
            // Сетевой таймаут — LoadTimeout в LoadAsync; здесь только прекращаем
            // ждать при отмене вызывающего кода, общая загрузка при этом не
            // отменяется и достраивается в кэш.
            await loading.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!loading.IsCompleted)
        {
            // Вызывающий код ограничил ожидание — размер идёт через fallback.
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            // The 30-second timeout covers both sending the request and reading the body, and it
            // does not depend on any caller's token. A caller that stops waiting therefore does
            // not abort the shared download.
            using var timeout = new CancellationTokenSource(LoadTimeout);
            using var response = await _httpClient
                .GetAsync("/api/v4/futures/usdt/contracts", timeout.Token)
                .ConfigureAwait(false);
            // A non-success status throws and lands in the catch. That leaves _loadedAtUtc
            // unchanged, so the next EnsureLoadedAsync tries again.
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            var list = document.RootElement;
            if (list.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [GateIo] [ContractSize] Неожиданный ответ contracts");
                return;
            }

            var count = 0;
            foreach (var item in list.EnumerateArray())
            {
                var contract = GateIoJson.ReadString(item, "name");
                var size = GateIoJson.PositiveDecimal(item, "quanto_multiplier");
                // An entry is skipped when it has no name, or when its quanto_multiplier is
                // missing, unparsable or not above zero. For example, "0.0001" is stored, while
                // "0" is dropped.
                if (string.IsNullOrEmpty(contract) || size is not { } positive)
                    continue;
                _sizes[contract] = positive;
                count++;
            }

            // Set whenever the reply was an array, even if no entry was stored. An empty list
            // still holds off the next download for six hours.
            _loadedAtUtc = DateTime.UtcNow;
            _logger.LogInformation("[Service] [GateIo] [ContractSize] Загружено {Count} контрактов", count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [ContractSize] Не удалось загрузить контракты (повтор при следующем обращении)");
        }
        finally
        {
            // Cleared under the lock in finally, so a finished or failed load never leaves an old
            // Task behind that later callers would await instead of starting a new load.
            lock (_sync)
            {
                _loading = null;
            }
        }
    }

    /// <summary>Размер контракта; неизвестный символ и незагруженный кэш дают fallback 1 (предупреждение — один раз на символ).</summary>
    public decimal GetOrDefault(string? contract)
    {
        // Lookups are ordinal and case-sensitive, so the name must match Gate.io's spelling
        // exactly.
        if (!string.IsNullOrEmpty(contract) && _sizes.TryGetValue(contract, out var size))
            return size;
        // TryAdd succeeds only the first time for each name, and that is what limits the warning
        // to one per contract.
        if (!string.IsNullOrEmpty(contract) && _warned.TryAdd(contract, 0))
            _logger.LogWarning("[Service] [GateIo] [ContractSize] Размер контракта {Contract} неизвестен (кэш загружен: {Loaded}) — используем 1", contract, IsLoaded);
        return 1m;
    }
}

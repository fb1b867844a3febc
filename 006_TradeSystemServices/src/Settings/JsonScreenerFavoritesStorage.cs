/*
 * Persists a map of string keys to integer values as an indented JSON file in a folder under the
 * user's local application data directory. Load and Save share one semaphore so a read never
 * overlaps a write. Both methods catch failures and log a warning, so Load returns an empty
 * dictionary instead of throwing and Save reports nothing to its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Settings;

public sealed class JsonScreenerFavoritesStorage : IScreenerFavoritesStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _dataFilePath;
    private readonly ILogger<JsonScreenerFavoritesStorage> _logger;
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public JsonScreenerFavoritesStorage(ILogger<JsonScreenerFavoritesStorage> logger)
    {
        _logger = logger;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalrovioTrade");
        // Creates the folder at construction, so the constructor touches the file system and later
        // writes need no directory check.
        Directory.CreateDirectory(dir);
        _dataFilePath = Path.Combine(dir, "screener-favorites.json");
    }

    public async Task<Dictionary<string, int>> Load()
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(_dataFilePath))
                return new Dictionary<string, int>();

            string json = await File.ReadAllTextAsync(_dataFilePath).ConfigureAwait(false);
            // Deserialize yields null for a file holding the JSON literal null; that case, like a
            // missing file or unreadable content, gives an empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, int>>(json, JsonOptions)
                ?? new Dictionary<string, int>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить избранное скринера");
            return new Dictionary<string, int>();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task Save(IReadOnlyDictionary<string, int> favorites)
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            string json = JsonSerializer.Serialize(favorites, JsonOptions);
            await File.WriteAllTextAsync(_dataFilePath, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось сохранить избранное скринера");
        }
        finally
        {
            _semaphore.Release();
        }
    }
}

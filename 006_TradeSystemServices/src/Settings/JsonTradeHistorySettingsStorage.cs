/*
 * Stores trade history settings as indented, camel-cased JSON in a file under the user's local
 * application data folder. Load and Save share one semaphore, so only one read or write runs at a
 * time. Any failure is logged as a warning: Load then returns default settings and Save returns
 * without rethrowing.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Settings;

public sealed class JsonTradeHistorySettingsStorage : ITradeHistorySettingsStorage
{
    private readonly string filePath;
    private readonly ILogger<JsonTradeHistorySettingsStorage> logger;
    /// <summary>
    /// Admits one caller at a time. Both methods release it in finally, so an exception cannot
    /// leave it held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public JsonTradeHistorySettingsStorage(ILogger<JsonTradeHistorySettingsStorage> logger)
    {
        this.logger = logger;

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppConstants.FolderName);

        // Creates the folder up front, and does nothing if it already exists, so Save can write
        // without checking for it.
        Directory.CreateDirectory(folder);

        filePath = Path.Combine(
            folder,
            AppConstants.TradeHistorySettingsFileName);
    }

    public async Task<TradeHistorySettings> Load()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A missing file, as on first run, yields defaults rather than an error.
            if (!File.Exists(filePath))
                return new TradeHistorySettings();

            var json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
            // A file holding JSON null deserializes to null, which also falls back to defaults.
            return JsonSerializer.Deserialize<TradeHistorySettings>(json, JsonOptions)
                   ?? new TradeHistorySettings();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, LogMessages.FailedToLoadTradeHistorySettings);
            return new TradeHistorySettings();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task Save(TradeHistorySettings settings)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            // Replaces the whole file on each save.
            await File.WriteAllTextAsync(filePath, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, LogMessages.FailedToSaveTradeHistorySettings);
        }
        finally
        {
            gate.Release();
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };
}

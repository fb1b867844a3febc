/*
 * Stores one JSON string of chart drawings per instrument key inside the shared trading data,
 * reading it straight from the current snapshot and writing it under a one-at-a-time semaphore. A
 * write turns empty or "[]" input into null, saves the whole data only when the stored value
 * differs, and then raises DrawingsChanged with the caller's initiator so subscribers can tell
 * whose change it was.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Levels;

/// <summary>
/// Централизованное хранилище рисунков с инициатором изменения.
/// Рисунки хранятся в InstrumentSettings.ChartDrawingsJson per ticker.
/// </summary>
public sealed class ChartDrawingService : IChartDrawingService
{
    private readonly ITradingDataStorage _storage;
    private readonly ILogger<ChartDrawingService> _logger;
    /// <summary>
    /// Serializes SetDrawings calls so two writers cannot interleave between reading the entry and
    /// saving the data.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public event EventHandler<ChartDrawingsChangedEventArgs>? DrawingsChanged;

    public ChartDrawingService(ITradingDataStorage storage, ILogger<ChartDrawingService> logger)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads without taking the gate; an unknown key yields null, the same value stored for "no
    /// drawings".
    /// </summary>
    public string? GetDrawings(string instrumentKey)
    {
        if (_storage.CurrentData.InstrumentSettings.TryGetValue(
                instrumentKey, out var entry))
        {
            return entry.ChartDrawingsJson;
        }
        return null;
    }

    public async Task SetDrawings(string instrumentKey, string? drawingsJson, object? initiator)
    {
        await _gate.WaitAsync();
        string? normalized;
        try
        {
            var data = _storage.CurrentData;
            var entry = GetOrCreateEntry(data, instrumentKey);
            // Empty string, null and "[]" all mean no drawings and are stored as null, so
            // switching from null to "[]" is no change and triggers no save.
            normalized = string.IsNullOrEmpty(drawingsJson) || drawingsJson == "[]"
                ? null
                : drawingsJson;

            if (entry.ChartDrawingsJson != normalized)
            {
                entry.ChartDrawingsJson = normalized;
                await _storage.Save(data);
                _logger.LogDebug(
                    "ChartDrawing saved for ticker {Ticker}, length={Length}",
                    instrumentKey, normalized?.Length ?? 0);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released and even when nothing was saved, carrying the
        // normalized value rather than the raw input.
        DrawingsChanged?.Invoke(this, new ChartDrawingsChangedEventArgs(
            instrumentKey, normalized, initiator));
    }

    private static InstrumentSettingsEntry GetOrCreateEntry(
        TradingData data, string instrumentKey)
    {
        if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var entry))
        {
            entry = new InstrumentSettingsEntry();
            data.InstrumentSettings[instrumentKey] = entry;
        }
        return entry;
    }
}

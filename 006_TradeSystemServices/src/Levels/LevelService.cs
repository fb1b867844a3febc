/*
 * Keeps per-instrument price levels as a list in the stored settings, plus a map from a price's
 * invariant-culture string to its drawing type that holds only types other than "hline". Reads go
 * to the current data without locking. Each mutation takes the single semaphore, edits the entry,
 * saves the whole data and raises LevelsChanged while still holding it. A duplicate, missing or
 * no-op request logs at debug level and returns without saving or raising the event.
 * NotifyLevelsRefresh re-raises the event for the current state without changing anything.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Settings;

namespace TradeSystem.Services.Levels;

/// <summary>
/// Per-ticker ценовые уровни. Хранятся в InstrumentSettings.PriceLevels /
/// PriceLevelDrawingTypes. С-002.
/// </summary>
public sealed class LevelService : ILevelService
{
    private readonly ITradingDataStorage _storage;
    private readonly ILogger<LevelService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public event EventHandler<LevelsChangedEventArgs>? LevelsChanged;

    public LevelService(ITradingDataStorage storage, ILogger<LevelService> logger)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IReadOnlyList<decimal> GetLevels(string instrumentKey)
    {
        if (_storage.CurrentData.InstrumentSettings.TryGetValue(
                instrumentKey, out var entry))
        {
            // Returns a read-only view over the stored list, so later adds or removes show through
            // it.
            return entry.PriceLevels.AsReadOnly();
        }
        return Array.Empty<decimal>();
    }

    public string GetLevelDrawingType(string instrumentKey, decimal price)
    {
        if (_storage.CurrentData.InstrumentSettings.TryGetValue(
                instrumentKey, out var entry))
        {
            // Invariant formatting gives the same key in every culture, e.g. 1234.5m becomes
            // "1234.5" rather than "1234,5".
            var key = price.ToString(CultureInfo.InvariantCulture);
            if (entry.PriceLevelDrawingTypes.TryGetValue(key, out var type))
            {
                return type;
            }
        }
        // Absence from the map means the default type, so only non-default types need storing.
        return "hline";
    }

    public async Task AddLevel(string instrumentKey, decimal price, string drawingType = "hline")
    {
        await _gate.WaitAsync();
        try
        {
            var data = _storage.CurrentData;
            var entry = GetOrCreateEntry(data, instrumentKey);

            // Levels are unique per instrument; a repeat add leaves the list and its drawing type
            // untouched.
            if (entry.PriceLevels.Contains(price))
            {
                _logger.LogDebug(
                    "AddLevel skipped (duplicate): price={Price} ticker={Ticker}",
                    price, instrumentKey);
                return;
            }

            entry.PriceLevels.Add(price);

            var priceKey = price.ToString(CultureInfo.InvariantCulture);
            // A non-default type is recorded under the price key, while "hline" clears any stale
            // entry so the default applies again.
            if (drawingType != "hline")
            {
                entry.PriceLevelDrawingTypes[priceKey] = drawingType;
            }
            else
            {
                // Defensive: если ранее был другой тип — снимаем override
                entry.PriceLevelDrawingTypes.Remove(priceKey);
            }

            await _storage.Save(data);
            _logger.LogInformation(
                "AddLevel: price={Price} type={Type} ticker={Ticker} totalLevels={Count}",
                price, drawingType, instrumentKey, entry.PriceLevels.Count);

            // Listeners run inside the gate, so a handler that awaits another mutation on this
            // service would wait for this one to finish first.
            var levels = entry.PriceLevels.AsReadOnly();
            LevelsChanged?.Invoke(this, new LevelsChangedEventArgs(instrumentKey, levels));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveLevel(string instrumentKey, decimal price)
    {
        await _gate.WaitAsync();
        try
        {
            var data = _storage.CurrentData;
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var entry)
                || !entry.PriceLevels.Contains(price))
            {
                _logger.LogDebug(
                    "RemoveLevel skipped: price={Price} ticker={Ticker} (not found)",
                    price, instrumentKey);
                return;
            }

            // The type entry is dropped as well so a later re-add at the same price does not
            // inherit it.
            entry.PriceLevels.Remove(price);
            entry.PriceLevelDrawingTypes.Remove(price.ToString(CultureInfo.InvariantCulture));

            await _storage.Save(data);
            _logger.LogInformation(
                "RemoveLevel: price={Price} ticker={Ticker} remainingLevels={Count}",
                price, instrumentKey, entry.PriceLevels.Count);

            var levels = entry.PriceLevels.AsReadOnly();
            LevelsChanged?.Invoke(this, new LevelsChangedEventArgs(instrumentKey, levels));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpdateLevel(string instrumentKey, decimal oldPrice, decimal newPrice)
    {
        // Equal prices return before locking: nothing is saved and no event is raised.
        if (oldPrice == newPrice)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            var data = _storage.CurrentData;
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var entry))
            {
                _logger.LogDebug(
                    "UpdateLevel skipped: ticker not found {Ticker}", instrumentKey);
                return;
            }

            var index = entry.PriceLevels.IndexOf(oldPrice);
            if (index < 0)
            {
                _logger.LogDebug(
                    "UpdateLevel skipped: oldPrice {OldPrice} not in levels for {Ticker}",
                    oldPrice, instrumentKey);
                return;
            }

            // Refuses to move a level onto a price already present, keeping the list free of
            // duplicates.
            if (entry.PriceLevels.Contains(newPrice))
            {
                _logger.LogDebug(
                    "UpdateLevel skipped: newPrice {NewPrice} already exists for {Ticker}",
                    newPrice, instrumentKey);
                return;
            }

            // Replaces in place, so the level keeps its position in the list.
            entry.PriceLevels[index] = newPrice;

            var oldKey = oldPrice.ToString(CultureInfo.InvariantCulture);
            var newKey = newPrice.ToString(CultureInfo.InvariantCulture);
            // A stored type moves to the new price key; only non-default types are written back.
            if (entry.PriceLevelDrawingTypes.TryGetValue(oldKey, out var type))
            {
                entry.PriceLevelDrawingTypes.Remove(oldKey);
                if (type != "hline")
                {
                    entry.PriceLevelDrawingTypes[newKey] = type;
                }
            }

            await _storage.Save(data);
            _logger.LogInformation(
                "LevelDragged: {OldPrice} → {NewPrice} ticker={Ticker}",
                oldPrice, newPrice, instrumentKey);

            var levels = entry.PriceLevels.AsReadOnly();
            LevelsChanged?.Invoke(this, new LevelsChangedEventArgs(instrumentKey, levels));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAllLevels(string instrumentKey)
    {
        await _gate.WaitAsync();
        try
        {
            var data = _storage.CurrentData;
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var entry)
                || entry.PriceLevels.Count == 0)
            {
                _logger.LogDebug(
                    "ClearAllLevels skipped: ticker={Ticker} has no levels", instrumentKey);
                return;
            }

            entry.PriceLevels.Clear();
            entry.PriceLevelDrawingTypes.Clear();

            await _storage.Save(data);
            _logger.LogInformation(
                "ClearAllLevels: ticker={Ticker}", instrumentKey);

            // Sends an empty array rather than a view of the cleared list.
            LevelsChanged?.Invoke(this, new LevelsChangedEventArgs(
                instrumentKey, Array.Empty<decimal>()));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes no lock and saves nothing; it only republishes the current levels, or an empty list
    /// for an unknown instrument.
    /// </summary>
    public void NotifyLevelsRefresh(string instrumentKey)
    {
        var levels = GetLevels(instrumentKey);
        LevelsChanged?.Invoke(this, new LevelsChangedEventArgs(instrumentKey, levels));
    }

    /// <summary>
    /// Adds a new entry to the data when the key is missing; only AddLevel uses it, so removing,
    /// updating or clearing never creates entries.
    /// </summary>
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

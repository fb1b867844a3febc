/*
 * Keeps a per-instrument list of price levels inside the shared trading data from storage. It
 * adds, moves, removes and clears levels and saves the whole data object after each change. Every
 * mutating method takes the same one-slot semaphore and reads storage.CurrentData. It then edits
 * that instrument's SignalLevels in place, calls Save, logs, and raises SignalLevelsChanged with
 * the key and its levels. Within an instrument the price acts as the key: add and update refuse a
 * price already present, and remove and update find the level by price.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Levels;

public sealed class SignalLevelService : ISignalLevelService
{
    private readonly ITradingDataStorage storage;
    /// <summary>
    /// One-slot gate that serialises the mutating methods, so one read-check-modify-save sequence
    /// on the shared data cannot interleave with another. Each method releases it in a finally
    /// block, which also covers its early returns.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new(1, 1);
    private readonly ILogger<SignalLevelService> logger;

    /// <summary>
    /// Raised only after a successful save and while the semaphore is still held, so handlers run
    /// inside the locked section. Methods that return early as a no-op do not raise it.
    /// </summary>
    public event EventHandler<SignalLevelsChangedEventArgs>? SignalLevelsChanged;

    public SignalLevelService(ITradingDataStorage storage, ILogger<SignalLevelService> logger)
    {
        this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads without the semaphore. An instrument with no settings entry yields an empty list, and
    /// no entry is created for it.
    /// </summary>
    public IReadOnlyList<SignalLevelEntry> GetSignalLevels(string instrumentKey)
    {
        var data = storage.CurrentData;
        return data.InstrumentSettings.TryGetValue(instrumentKey, out var settings)
            ? settings.SignalLevels.AsReadOnly()
            : [];
    }

    public async Task AddSignalLevel(
        string instrumentKey,
        decimal price,
        SignalLevelDirection direction,
        string? color = null,
        string drawingType = "hline")
    {
        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = storage.CurrentData;
            // An unseen instrument gets an empty settings entry registered in the data, so its
            // first level is stored with everything else.
            var settings = GetOrCreateInstrumentSettings(data, instrumentKey);

            // Decimal equality compares values, so 100.0 and 100.00 count as the same price. The
            // second add is ignored without saving or raising the event.
            if (settings.SignalLevels.Any(l => l.Price == price))
            {
                logger.LogDebug("Signal level at {Price} already exists for {Instrument}",
                    price, instrumentKey);
                return;
            }

            settings.SignalLevels.Add(new SignalLevelEntry
            {
                Price = price,
                Direction = direction.ToString(),
                Color = color,
                DrawingType = drawingType
            });

            // The list was already changed in memory before this call. If Save throws, the change
            // stays in CurrentData and no event is raised.
            await storage.Save(data).ConfigureAwait(false);

            logger.LogInformation("Added signal level at {Price} ({Direction}) for {Instrument}, total: {Count}",
                price, direction, instrumentKey, settings.SignalLevels.Count);

            var snapshot = settings.SignalLevels.AsReadOnly();
            SignalLevelsChanged?.Invoke(this,
                new SignalLevelsChangedEventArgs(instrumentKey, snapshot));
        }
        finally
        {
            semaphore.Release();
        }
    }

    public async Task RemoveSignalLevel(string instrumentKey, decimal price)
    {
        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = storage.CurrentData;
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var settings))
            {
                logger.LogDebug("Signal level at {Price} not found for {Instrument}, cannot remove",
                    price, instrumentKey);
                return;
            }

            // Only the first match is removed. For levels added through this class the checks in
            // add and update keep prices unique, so there is at most one match.
            var level = settings.SignalLevels.FirstOrDefault(l => l.Price == price);
            if (level is null)
            {
                logger.LogDebug("Signal level at {Price} not found for {Instrument}, cannot remove",
                    price, instrumentKey);
                return;
            }

            settings.SignalLevels.Remove(level);
            await storage.Save(data).ConfigureAwait(false);

            logger.LogInformation("Removed signal level at {Price} for {Instrument}, remaining: {Count}",
                price, instrumentKey, settings.SignalLevels.Count);

            var snapshot = settings.SignalLevels.AsReadOnly();
            SignalLevelsChanged?.Invoke(this,
                new SignalLevelsChangedEventArgs(instrumentKey, snapshot));
        }
        finally
        {
            semaphore.Release();
        }
    }

    public async Task UpdateSignalLevel(string instrumentKey, decimal oldPrice, decimal newPrice)
    {
        // Equal prices are handled as a no-op before the lock is taken. Because of this, the
        // duplicate check below can never match the level being moved.
        if (oldPrice == newPrice) return;

        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = storage.CurrentData;
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var settings))
            {
                logger.LogDebug("No settings found for {Instrument}, cannot update level",
                    instrumentKey);
                return;
            }

            var level = settings.SignalLevels.FirstOrDefault(l => l.Price == oldPrice);
            if (level is null)
            {
                logger.LogDebug("Signal level at {OldPrice} not found for {Instrument}, cannot update",
                    oldPrice, instrumentKey);
                return;
            }

            // A move onto a price another level already holds is refused. For example, moving 100
            // to 105 when 105 exists leaves both levels unchanged and saves nothing.
            if (settings.SignalLevels.Any(l => l.Price == newPrice))
            {
                logger.LogDebug("Signal level at {NewPrice} already exists for {Instrument}",
                    newPrice, instrumentKey);
                return;
            }

            // The entry is changed in place, so its list position, direction, color and drawing
            // type all stay as they were.
            level.Price = newPrice;

            await storage.Save(data).ConfigureAwait(false);

            logger.LogInformation("Updated signal level from {OldPrice} to {NewPrice} for {Instrument}",
                oldPrice, newPrice, instrumentKey);

            var snapshot = settings.SignalLevels.AsReadOnly();
            SignalLevelsChanged?.Invoke(this,
                new SignalLevelsChangedEventArgs(instrumentKey, snapshot));
        }
        finally
        {
            semaphore.Release();
        }
    }

    public async Task ClearAllSignalLevels(string instrumentKey)
    {
        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = storage.CurrentData;
            // A missing instrument or an already empty list ends here without saving or raising
            // the event.
            if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var settings) || settings.SignalLevels.Count == 0)
            {
                logger.LogDebug("No signal levels to clear for {Instrument}", instrumentKey);
                return;
            }

            settings.SignalLevels.Clear();
            await storage.Save(data).ConfigureAwait(false);

            logger.LogInformation("Cleared all signal levels for {Instrument}", instrumentKey);

            // Passes a new empty collection because the list was just cleared.
            SignalLevelsChanged?.Invoke(this,
                new SignalLevelsChangedEventArgs(instrumentKey, []));
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Called only from AddSignalLevel. The other mutators look up the key without creating it, so
    /// removing or updating an unknown key adds no empty entry.
    /// </summary>
    private static InstrumentSettingsEntry GetOrCreateInstrumentSettings(TradingData data, string instrumentKey)
    {
        if (!data.InstrumentSettings.TryGetValue(instrumentKey, out var settings))
        {
            settings = new InstrumentSettingsEntry();
            data.InstrumentSettings[instrumentKey] = settings;
        }
        return settings;
    }
}

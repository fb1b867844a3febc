/*
 * Keeps per-instrument display and trading settings in a dictionary keyed by instrument key,
 * filled from the ITradingDataStorage data and written back through that storage after each
 * change. Getters read the in-memory map without waiting on the lock. They fall back to fixed
 * defaults when the map is not loaded yet or holds no entry for the key. Each setter takes the
 * single-slot semaphore, loads the map if it is still null, creates the entry on first use,
 * changes one group of fields, saves and logs. Only Load or a setter fills the map, so getters
 * called before either return defaults.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Settings;

/// <summary>
/// Хранилище настроек per-instrument на базе ITradingDataStorage.
/// </summary>
public sealed class JsonInstrumentSettingsStorage : IInstrumentSettingsStorage
{
    /// <summary>
    /// Source of the data that holds the settings map; loading and every save go through it.
    /// </summary>
    private readonly ITradingDataStorage _tradingDataStorage;
    private readonly ILogger<JsonInstrumentSettingsStorage> _logger;

    /// <summary>
    /// Null until the first successful load. Null is the not-loaded marker checked by EnsureLoaded,
    /// LoadCore and every getter; the getters then return their defaults instead of throwing.
    /// </summary>
    private Dictionary<string, InstrumentSettingsEntry>? _settings;
    /// <summary>
    /// Single-slot semaphore used as an async mutex around loading and every read-modify-save. It
    /// is not reentrant, so code that already holds it calls LoadCore and Save directly and must
    /// never call EnsureLoaded or a public setter, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonInstrumentSettingsStorage(ITradingDataStorage tradingDataStorage, ILogger<JsonInstrumentSettingsStorage> logger)
    {
        _tradingDataStorage = tradingDataStorage;
        _logger = logger;
    }

    /// <summary>
    /// After the first successful call, later calls return at once without touching storage or the
    /// lock.
    /// </summary>
    public async Task Load()
    {
        await EnsureLoaded();
    }

    /// <summary>
    /// Double-checked loading: the unlocked test skips the semaphore once the map is set, and
    /// LoadCore tests again under the lock so two concurrent first callers load only once.
    /// </summary>
    private async Task EnsureLoaded()
    {
        if (_settings != null)
            return;

        await _lock.WaitAsync();
        try
        {
            // If the storage load throws, _settings stays null, finally releases the lock and the
            // next call simply tries again.
            await LoadCore();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _lock. Does nothing once loaded, so every setter can call it
    /// unconditionally.
    /// </summary>
    private async Task LoadCore()
    {
        // Re-checked here because a caller that waited on the lock may find the map already loaded
        // by the one that held it before.
        if (_settings != null)
            return;

        // Reads the whole trading data object; only its InstrumentSettings part is used here.
        var data = await _tradingDataStorage.Load();
        // Shares the stored map, so entries that LevelService and ChartDrawingService add to it
        // are kept by the next save here.
        _settings = data.InstrumentSettings;

        // Logs the entry count once per successful load, which helps confirm how many instruments
        // came from storage.
        _logger.LogDebug("Instrument settings loaded: {Count} entries", _settings.Count);
    }

    /// <summary>
    /// Caller must hold _lock. Writes the shared map as it stands, with what others added to it.
    /// </summary>
    private async Task Save()
    {
        // Сохраняем через ITradingDataStorage
        var data = _tradingDataStorage.CurrentData;

        // Passes the whole CurrentData object, so a single setter call writes everything the
        // storage holds, not just the changed entry.
        await _tradingDataStorage.Save(data);
    }

    /// <summary>
    /// Returns the enum default when the map is not loaded, when the key has no entry, or when the
    /// stored text does not parse.
    /// </summary>
    public StopTakeExecutionMode GetExecutionMode(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            // Stored text is parsed on every read rather than cached, so a hand-edited value takes
            // effect as soon as it is loaded.
            return ParseExecutionMode(entry.ExecutionMode);
        }
        return default;
    }

    public StopTakePriceMode GetPriceMode(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return ParsePriceMode(entry.PriceMode);
        }
        return default;
    }

    /// <summary>
    /// Setter pattern shared by every Save method below: lock, lazy load, get or create the entry,
    /// change it, save, log, release in finally. If Save throws, the in-memory entry keeps the new
    /// value, the log line is skipped and the exception reaches the caller.
    /// </summary>
    public async Task SaveExecutionMode(string instrumentKey, StopTakeExecutionMode mode)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            // Stored as the enum member name; the getter parses it back case-insensitively, so
            // renaming a member makes old stored values fall back to the default.
            entry.ExecutionMode = mode.ToString();
            await Save();
            _logger.LogInformation("ExecutionMode сохранён: {Mode} для {Key}", mode, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SavePriceMode(string instrumentKey, StopTakePriceMode mode)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.PriceMode = mode.ToString();
            await Save();
            _logger.LogInformation("PriceMode сохранён: {Mode} для {Key}", mode, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Points when there is no entry; ParsePnlDisplayModes also turns empty or unparsable stored
    /// text into Points.
    /// </summary>
    public PnlDisplayMode GetPnlDisplayModes(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return ParsePnlDisplayModes(entry.PnlDisplayModes);
        }
        return PnlDisplayMode.Points;
    }

    /// <summary>
    /// Points when there is no entry; a stored None or unknown text also reads back as Points.
    /// </summary>
    public PnlDisplayMode GetPnlPrimaryMode(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return ParsePnlPrimaryMode(entry.PnlPrimaryMode);
        }
        return PnlDisplayMode.Points;
    }

    /// <summary>
    /// Stores the flags as a comma list, e.g. Points|Currency becomes "Points,Currency";
    /// ParsePnlDisplayModes reads it back.
    /// </summary>
    public async Task SavePnlDisplayModes(string instrumentKey, PnlDisplayMode modes)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            // Saving None gives an empty string, which ParsePnlDisplayModes later reads back as
            // Points, not None.
            entry.PnlDisplayModes = SerializePnlDisplayModes(modes);
            await Save();
            _logger.LogInformation("PnlDisplayModes сохранён: {Modes} для {Key}", modes, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SavePnlPrimaryMode(string instrumentKey, PnlDisplayMode primaryMode)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.PnlPrimaryMode = primaryMode.ToString();
            await Save();
            _logger.LogInformation("PnlPrimaryMode сохранён: {Mode} для {Key}", primaryMode, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// False unless the map is loaded, an entry exists and its flag is set.
    /// </summary>
    public bool GetAutoDeleteSignalLevels(string instrumentKey)
    {
        return _settings != null
            && _settings.TryGetValue(instrumentKey, out var entry)
            && entry.AutoDeleteSignalLevels;
    }

    public async Task SaveAutoDeleteSignalLevels(string instrumentKey, bool value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.AutoDeleteSignalLevels = value;
            await Save();
            _logger.LogInformation("AutoDeleteSignalLevels={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Default is the opposite of the other flags: true when the map is not loaded or the key has
    /// no entry, so only a stored entry can turn auto-centering off.
    /// </summary>
    public bool GetAutoCenterEnabled(string instrumentKey)
    {
        return _settings == null
            || !_settings.TryGetValue(instrumentKey, out var entry) || entry.AutoCenterEnabled;
    }

    public async Task SaveAutoCenterEnabled(string instrumentKey, bool value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.AutoCenterEnabled = value;
            await Save();
            _logger.LogInformation("AutoCenterEnabled={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null means either no entry or a stored null; callers cannot tell the two apart.
    /// </summary>
    public string? GetSignalLevelColor(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.SignalLevelColor;
        }
        return null;
    }

    /// <summary>
    /// Passing null stores null, so afterwards the getter reports no color just as for an unknown
    /// key.
    /// </summary>
    public async Task SaveSignalLevelColor(string instrumentKey, string? color)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.SignalLevelColor = color;
            await Save();
            _logger.LogInformation("SignalLevelColor={Color} для {Key}", color ?? "null", instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    public string? GetPriceLevelColor(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.PriceLevelColor;
        }
        return null;
    }

    public async Task SavePriceLevelColor(string instrumentKey, string? color)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.PriceLevelColor = color;
            await Save();
            _logger.LogInformation("PriceLevelColor={Color} для {Key}", color ?? "null", instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Colors are kept per price inside the instrument entry, keyed by the invariant-culture text
    /// of the price. Decimal text keeps its scale: 100.5m gives "100.5" and 100.50m gives "100.50",
    /// which are different keys, so the caller must pass prices with the same scale it saved with.
    /// </summary>
    public string? GetPriceLevelIndividualColor(string instrumentKey, decimal price)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            var key = price.ToString(CultureInfo.InvariantCulture);
            if (entry.PriceLevelColors.TryGetValue(key, out var color))
            {
                return color;
            }
        }
        return null;
    }

    /// <summary>
    /// A null color removes the price key instead of storing null. The entry is still created and
    /// the data saved even if nothing was stored for that price.
    /// </summary>
    public async Task SavePriceLevelIndividualColor(string instrumentKey, decimal price, string? color)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            var key = price.ToString(CultureInfo.InvariantCulture);
            if (color != null)
            {
                // Overwrites any earlier color for the same price key.
                entry.PriceLevelColors[key] = color;
            }
            else
            {
                entry.PriceLevelColors.Remove(key);
            }
            await Save();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Unlike the setter with a null color, this never creates an entry and saves only when a key
    /// was actually removed, so removing an unknown price writes nothing.
    /// </summary>
    public async Task RemovePriceLevelIndividualColor(string instrumentKey, decimal price)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
            {
                var key = price.ToString(CultureInfo.InvariantCulture);
                if (entry.PriceLevelColors.Remove(key))
                {
                    await Save();
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// -1 only when the key has no entry; an entry created by any other setter returns its stored
    /// field as it is.
    /// </summary>
    public int GetClusterVolumeDecimalPlaces(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.ClusterVolumeDecimalPlaces;
        }
        return -1;
    }

    public async Task SaveClusterVolumeDecimalPlaces(string instrumentKey, int value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.ClusterVolumeDecimalPlaces = value;
            await Save();
            _logger.LogInformation("ClusterVolumeDecimalPlaces={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Same rule as the cluster variant: -1 only without an entry.
    /// </summary>
    public int GetTradesVolumeDecimalPlaces(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.TradesVolumeDecimalPlaces;
        }
        return -1;
    }

    public async Task SaveTradesVolumeDecimalPlaces(string instrumentKey, int value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.TradesVolumeDecimalPlaces = value;
            await Save();
            _logger.LogInformation("TradesVolumeDecimalPlaces={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null when there is no entry or when null was saved.
    /// </summary>
    public decimal? GetCustomDensity(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.CustomDensity;
        }
        return null;
    }

    public async Task SaveCustomDensity(string instrumentKey, decimal? value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.CustomDensity = value;
            await Save();
            _logger.LogInformation("CustomDensity={Value} для {Key}", value?.ToString() ?? "null", instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    public string GetRulerDisplayMode(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.RulerDisplayMode;
        }
        // With no entry the ruler mode defaults to the text "Percent", taken from the
        // PnlDisplayMode member name.
        return nameof(PnlDisplayMode.Percent);
    }

    /// <summary>
    /// The mode is stored as free text without any check; GetRulerDisplayMode returns it unchanged.
    /// </summary>
    public async Task SaveRulerDisplayMode(string instrumentKey, string mode)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.RulerDisplayMode = mode;
            await Save();
            _logger.LogInformation("RulerDisplayMode={Mode} для {Key}", mode, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The base threshold pair and the quote threshold pair are each put in ascending order before
    /// returning. Threshold1 and Threshold1Base (and likewise Threshold2 and Threshold2Base)
    /// receive the same ordered base value.
    /// </summary>
    public VolumeHighlightSettingsDto GetVolumeHighlightSettings(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            // Example: stored 500 and 200 come back as Threshold1 200 and Threshold2 500.
            var (t1, t2) = NormalizeThresholds(entry.VolumeHighlightThreshold1, entry.VolumeHighlightThreshold2);
            var (tQuote1, tQuote2) = NormalizeThresholds(entry.VolumeHighlightThreshold1Quote, entry.VolumeHighlightThreshold2Quote);
            return new VolumeHighlightSettingsDto
            {
                Enabled = entry.VolumeHighlightEnabled,
                Threshold1 = t1,
                Threshold2 = t2,
                Threshold1Base = t1,
                Threshold2Base = t2,
                Threshold1Quote = tQuote1,
                Threshold2Quote = tQuote2,
                UserEditedBase = entry.VolumeHighlightUserEditedBase,
                UserEditedQuote = entry.VolumeHighlightUserEditedQuote,
                Color1 = entry.VolumeHighlightColor1,
                Color2 = entry.VolumeHighlightColor2,
                HighlightFullRow = entry.VolumeHighlightFullRow,
            };
        }
        // With no entry the DTO keeps whatever defaults its own initializers give.
        return new VolumeHighlightSettingsDto();
    }

    /// <summary>
    /// Swaps the pair only when both values are positive and out of order: (500, 200) gives (200,
    /// 500), while (500, 0) and (0, 200) stay as they are, so a zero threshold keeps its slot.
    /// </summary>
    private static (decimal A, decimal B) NormalizeThresholds(decimal x, decimal y)
    {
        if (x > 0 && y > 0 && x > y) return (y, x);
        return (x, y);
    }

    /// <summary>
    /// Thresholds are taken from the Base and Quote properties; the DTO's Threshold1 and Threshold2
    /// are not stored. Values are saved in the order given and only sorted on read, so storage may
    /// hold them reversed.
    /// </summary>
    public async Task SaveVolumeHighlightSettings(string instrumentKey, VolumeHighlightSettingsDto settings)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.VolumeHighlightEnabled = settings.Enabled;
            entry.VolumeHighlightThreshold1 = settings.Threshold1Base;
            entry.VolumeHighlightThreshold2 = settings.Threshold2Base;
            entry.VolumeHighlightThreshold1Quote = settings.Threshold1Quote;
            entry.VolumeHighlightThreshold2Quote = settings.Threshold2Quote;
            entry.VolumeHighlightUserEditedBase = settings.UserEditedBase;
            entry.VolumeHighlightUserEditedQuote = settings.UserEditedQuote;
            entry.VolumeHighlightColor1 = settings.Color1;
            entry.VolumeHighlightColor2 = settings.Color2;
            entry.VolumeHighlightFullRow = settings.HighlightFullRow;
            await Save();
            _logger.LogInformation("VolumeHighlight settings saved for {Key}: enabled={Enabled}, t1={T1}, t2={T2}, t1Q={T1Q}, t2Q={T2Q}, edBase={EdB}, edQuote={EdQ}",
                instrumentKey, settings.Enabled, settings.Threshold1Base, settings.Threshold2Base, settings.Threshold1Quote, settings.Threshold2Quote, settings.UserEditedBase, settings.UserEditedQuote);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// An entry for the key decides on its own through OrderBookDepthConstants.Parse of its stored
    /// text, even if that entry was created by another setter and never had a depth mode saved. The
    /// exchange default applies only when there is no entry at all, and the enum default when
    /// exchangeId is also empty.
    /// </summary>
    public OrderBookDepthMode GetOrderBookDepthMode(string instrumentKey, string exchangeId = "")
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return OrderBookDepthConstants.Parse(entry.OrderBookDepthMode);
        }
        // Fallback на дефолт биржи.
        if (!string.IsNullOrEmpty(exchangeId))
        {
            return OrderBookDepthConstants.GetDefaultMode(exchangeId);
        }
        return default;
    }

    public async Task SaveOrderBookDepthMode(string instrumentKey, OrderBookDepthMode mode)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            // Stored as the member name and read back through OrderBookDepthConstants.Parse.
            entry.OrderBookDepthMode = mode.ToString();
            await Save();
            _logger.LogInformation("OrderBookDepthMode={Mode} для {Key}", mode, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 0 when there is no entry; an entry returns its stored value unchanged.
    /// </summary>
    public int GetVolumeDensityLevels(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.VolumeDensityLevels;
        }
        return 0;
    }

    public async Task SaveVolumeDensityLevels(string instrumentKey, int levels)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.VolumeDensityLevels = levels;
            await Save();
            _logger.LogInformation("VolumeDensityLevels={Value} для {Key}", levels, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    public decimal? GetClusterCustomDensity(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.ClusterCustomDensity;
        }
        return null;
    }

    /// <summary>
    /// Follows the setter pattern but writes no log line.
    /// </summary>
    public async Task SaveClusterCustomDensity(string instrumentKey, decimal? value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.ClusterCustomDensity = value;
            await Save();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Same threshold ordering as GetVolumeHighlightSettings, applied to the cluster fields.
    /// HighlightFullRow is always false here because no cluster field for it is read.
    /// </summary>
    public VolumeHighlightSettingsDto GetClusterVolumeHighlightSettings(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            var (t1, t2) = NormalizeThresholds(entry.ClusterVolumeHighlightThreshold1, entry.ClusterVolumeHighlightThreshold2);
            var (tQuote1, tQuote2) = NormalizeThresholds(entry.ClusterVolumeHighlightThreshold1Quote, entry.ClusterVolumeHighlightThreshold2Quote);
            return new VolumeHighlightSettingsDto
            {
                Enabled = entry.ClusterVolumeHighlightEnabled,
                Threshold1 = t1,
                Threshold2 = t2,
                Threshold1Base = t1,
                Threshold2Base = t2,
                Threshold1Quote = tQuote1,
                Threshold2Quote = tQuote2,
                UserEditedBase = entry.ClusterVolumeHighlightUserEditedBase,
                UserEditedQuote = entry.ClusterVolumeHighlightUserEditedQuote,
                Color1 = entry.ClusterVolumeHighlightColor1,
                Color2 = entry.ClusterVolumeHighlightColor2,
                HighlightFullRow = false,
            };
        }
        // With no entry the DTO keeps whatever defaults its own initializers give.
        return new VolumeHighlightSettingsDto();
    }

    /// <summary>
    /// Mirrors SaveVolumeHighlightSettings for the cluster fields, except that the DTO's
    /// HighlightFullRow is not stored.
    /// </summary>
    public async Task SaveClusterVolumeHighlightSettings(string instrumentKey, VolumeHighlightSettingsDto settings)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.ClusterVolumeHighlightEnabled = settings.Enabled;
            entry.ClusterVolumeHighlightThreshold1 = settings.Threshold1Base;
            entry.ClusterVolumeHighlightThreshold2 = settings.Threshold2Base;
            entry.ClusterVolumeHighlightThreshold1Quote = settings.Threshold1Quote;
            entry.ClusterVolumeHighlightThreshold2Quote = settings.Threshold2Quote;
            entry.ClusterVolumeHighlightUserEditedBase = settings.UserEditedBase;
            entry.ClusterVolumeHighlightUserEditedQuote = settings.UserEditedQuote;
            entry.ClusterVolumeHighlightColor1 = settings.Color1;
            entry.ClusterVolumeHighlightColor2 = settings.Color2;
            await Save();
            _logger.LogInformation("ClusterVolumeHighlight settings saved for {Key}: enabled={Enabled}, t1={T1}, t2={T2}, t1Q={T1Q}, t2Q={T2Q}, edBase={EdB}, edQuote={EdQ}",
                instrumentKey, settings.Enabled, settings.Threshold1Base, settings.Threshold2Base, settings.Threshold1Quote, settings.Threshold2Quote, settings.UserEditedBase, settings.UserEditedQuote);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Copies the three stored range fields into a new DTO; with no entry the DTO's own defaults
    /// apply.
    /// </summary>
    public LimitOrderRangeSettingsDto GetLimitOrderRangeSettings(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return new LimitOrderRangeSettingsDto
            {
                Enabled = entry.LimitOrderRangeEnabled,
                Mode = entry.LimitOrderRangeMode,
                Value = entry.LimitOrderRangeValue,
            };
        }
        return new LimitOrderRangeSettingsDto();
    }

    /// <summary>
    /// All three range fields are replaced together, so a caller changing one must pass the current
    /// values of the others.
    /// </summary>
    public async Task SaveLimitOrderRangeSettings(string instrumentKey, LimitOrderRangeSettingsDto settings)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.LimitOrderRangeEnabled = settings.Enabled;
            entry.LimitOrderRangeMode = settings.Mode;
            entry.LimitOrderRangeValue = settings.Value;
            await Save();
            _logger.LogInformation("LimitOrderRange для {Key}: Enabled={Enabled}, {Mode}/{Value}", instrumentKey, settings.Enabled, settings.Mode, settings.Value);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Copies the take-profit and stop-loss fields; with no entry the DTO's own defaults apply.
    /// </summary>
    public AutoStopTakeSettingsDto GetAutoStopTakeSettings(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return new AutoStopTakeSettingsDto
            {
                TakeProfitEnabled = entry.AutoTakeProfitEnabled,
                TakeProfitMode = entry.AutoTakeProfitMode,
                TakeProfitValue = entry.AutoTakeProfitValue,
                StopLossEnabled = entry.AutoStopLossEnabled,
                StopLossMode = entry.AutoStopLossMode,
                StopLossValue = entry.AutoStopLossValue,
            };
        }
        return new AutoStopTakeSettingsDto();
    }

    /// <summary>
    /// All six fields are replaced together, so a caller changing one side must pass the current
    /// values of the other side as well.
    /// </summary>
    public async Task SaveAutoStopTakeSettings(string instrumentKey, AutoStopTakeSettingsDto settings)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.AutoTakeProfitEnabled = settings.TakeProfitEnabled;
            entry.AutoTakeProfitMode = settings.TakeProfitMode;
            entry.AutoTakeProfitValue = settings.TakeProfitValue;
            entry.AutoStopLossEnabled = settings.StopLossEnabled;
            entry.AutoStopLossMode = settings.StopLossMode;
            entry.AutoStopLossValue = settings.StopLossValue;
            await Save();
            _logger.LogInformation("AutoStopTake для {Key}: TP={TP}({TPMode} {TPVal}) SL={SL}({SLMode} {SLVal})",
                instrumentKey, settings.TakeProfitEnabled, settings.TakeProfitMode, settings.TakeProfitValue,
                settings.StopLossEnabled, settings.StopLossMode, settings.StopLossValue);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null both for a missing entry and for a stored null.
    /// </summary>
    public int? GetLeverage(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.Leverage;
        }

        return null;
    }

    /// <summary>
    /// Passing null keeps the entry but stores null, which reads back the same as no entry.
    /// </summary>
    public async Task SaveLeverage(string instrumentKey, int? value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.Leverage = value;
            await Save();
            _logger.LogInformation("Leverage={Value} для {Key}", value?.ToString() ?? "null", instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 0 when there is no entry; an entry returns its stored value unchanged.
    /// </summary>
    public int GetTickAggregationPeriodMs(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.TickAggregationPeriodMs;
        }
        return 0;
    }

    public async Task SaveTickAggregationPeriodMs(string instrumentKey, int value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.TickAggregationPeriodMs = value;
            await Save();
            _logger.LogInformation("TickAggregationPeriodMs={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 0 when there is no entry.
    /// </summary>
    public decimal GetTickMinVolumeUsd(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.TickMinVolumeUsd;
        }
        return 0m;
    }

    public async Task SaveTickMinVolumeUsd(string instrumentKey, decimal value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.TickMinVolumeUsd = value;
            await Save();
            _logger.LogInformation("TickMinVolumeUsd={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 0 when there is no entry.
    /// </summary>
    public decimal GetTickMinVolumeCoin(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.TickMinVolumeCoin;
        }
        return 0m;
    }

    public async Task SaveTickMinVolumeCoin(string instrumentKey, decimal value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.TickMinVolumeCoin = value;
            await Save();
            _logger.LogInformation("TickMinVolumeCoin={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// False unless the map is loaded, an entry exists and its flag is set.
    /// </summary>
    public bool GetLargeVolumeNotificationEnabled(string instrumentKey)
    {
        return _settings != null
            && _settings.TryGetValue(instrumentKey, out var entry)
            && entry.LargeVolumeNotificationEnabled;
    }

    public async Task SaveLargeVolumeNotificationEnabled(string instrumentKey, bool value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.LargeVolumeNotificationEnabled = value;
            await Save();
            _logger.LogInformation("LargeVolumeNotificationEnabled={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 0 when there is no entry.
    /// </summary>
    public decimal GetLargeVolumeNotificationThresholdUsd(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.LargeVolumeNotificationThresholdUsd;
        }
        return 0m;
    }

    public async Task SaveLargeVolumeNotificationThresholdUsd(string instrumentKey, decimal value)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.LargeVolumeNotificationThresholdUsd = value;
            await Save();
            _logger.LogInformation("LargeVolumeNotificationThresholdUsd={Value} для {Key}", value, instrumentKey);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null when there is no entry or when null was saved.
    /// </summary>
    public decimal[]? GetVolumes(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.Volumes;
        }
        return null;
    }

    public async Task SaveVolumes(string instrumentKey, decimal[]? volumes)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.Volumes = volumes;
            await Save();
            _logger.LogInformation("Volumes для {Key}: {Volumes}", instrumentKey, volumes != null ? string.Join(",", volumes) : "null");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Null when there is no entry or when null was saved.
    /// </summary>
    public decimal[]? GetVolumesInQuote(string instrumentKey)
    {
        if (_settings != null && _settings.TryGetValue(instrumentKey, out var entry))
        {
            return entry.VolumesInQuote;
        }
        return null;
    }

    public async Task SaveVolumesInQuote(string instrumentKey, decimal[]? volumes)
    {
        await _lock.WaitAsync();
        try
        {
            await LoadCore();
            var entry = GetOrCreateEntry(instrumentKey);
            entry.VolumesInQuote = volumes;
            await Save();
            _logger.LogInformation("VolumesInQuote для {Key}: {Volumes}", instrumentKey, volumes != null ? string.Join(",", volumes) : "null");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _lock and have run LoadCore, since the null-forgiving access throws when
    /// the map is not loaded. A new entry goes into the map before any field is set, so it stays
    /// there even if the save that follows fails.
    /// </summary>
    private InstrumentSettingsEntry GetOrCreateEntry(string key)
    {
        if (!_settings!.TryGetValue(key, out var entry))
        {
            entry = new InstrumentSettingsEntry();
            _settings[key] = entry;
        }
        return entry;
    }

    /// <summary>
    /// Case-insensitive; null, empty or unknown text gives the enum default.
    /// </summary>
    private static StopTakeExecutionMode ParseExecutionMode(string? executionMode)
    {
        if (!Enum.TryParse<StopTakeExecutionMode>(executionMode, ignoreCase: true, out var mode))
        {
            return default;
        }
        return mode;
    }

    /// <summary>
    /// Case-insensitive; null, empty or unknown text gives the enum default.
    /// </summary>
    private static StopTakePriceMode ParsePriceMode(string? priceMode)
    {
        if (!Enum.TryParse<StopTakePriceMode>(priceMode, ignoreCase: true, out var mode))
        {
            return default;
        }
        return mode;
    }

    /// <summary>
    /// Парсит PnlDisplayMode из строки (поддержка комбинаций через запятую).
    /// </summary>
    private static PnlDisplayMode ParsePnlDisplayModes(string? value)
    {
        // Null, empty or whitespace-only text means nothing was saved, so it reads as Points.
        if (string.IsNullOrWhiteSpace(value))
            return PnlDisplayMode.Points;

        var result = PnlDisplayMode.None;
        // Splits on commas, trims and drops empty parts, then ORs each part that parses and skips
        // the rest: "Percent, junk" gives Percent, and "points,CURRENCY" gives Points combined
        // with Currency.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<PnlDisplayMode>(part, ignoreCase: true, out var mode))
                result |= mode;
        }

        // If no part parsed, for example "junk" or ",", the result falls back to Points instead of
        // None.
        return result == PnlDisplayMode.None ? PnlDisplayMode.Points : result;
    }

    /// <summary>
    /// Парсит PnlPrimaryMode из строки.
    /// </summary>
    private static PnlDisplayMode ParsePnlPrimaryMode(string? value)
    {
        // A stored "None" parses but is rejected, so it reads back as Points, the same as null or
        // unknown text.
        if (Enum.TryParse<PnlDisplayMode>(value, ignoreCase: true, out var mode)
            && mode != PnlDisplayMode.None)
            return mode;

        return PnlDisplayMode.Points;
    }

    /// <summary>
    /// Сериализует PnlDisplayMode в строку с запятыми.
    /// </summary>
    private static string SerializePnlDisplayModes(PnlDisplayMode modes)
    {
        // Only the three named flags are written, always in the fixed order Points, Percent,
        // Currency; any other bits in the value are dropped.
        var parts = new List<string>();
        if (modes.HasFlag(PnlDisplayMode.Points)) parts.Add(nameof(PnlDisplayMode.Points));
        if (modes.HasFlag(PnlDisplayMode.Percent)) parts.Add(nameof(PnlDisplayMode.Percent));
        if (modes.HasFlag(PnlDisplayMode.Currency)) parts.Add(nameof(PnlDisplayMode.Currency));
        return string.Join(",", parts);
    }
}

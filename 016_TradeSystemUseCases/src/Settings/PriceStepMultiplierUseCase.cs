/*
 * Reads and writes a per-instrument integer multiplier through IPriceStepMultiplierStorage,
 * keeping every written value inside 1 to 1000. Load fetches the stored value. Increment and
 * Decrement take the caller's current value, step it by one within those bounds and persist it
 * through Save, which clamps again before writing. All calls share one key built from exchange,
 * symbol and market type.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Settings;

public sealed class PriceStepMultiplierUseCase
{
    public const int MinMultiplier = 1;
    public const int MaxMultiplier = 1000;

    private readonly IPriceStepMultiplierStorage _storage;
    private readonly ILogger<PriceStepMultiplierUseCase> _logger;

    public PriceStepMultiplierUseCase(
        IPriceStepMultiplierStorage storage,
        ILogger<PriceStepMultiplierUseCase> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    public async Task<int> Load(Instrument instrument)
    {
        var key = ToStorageKey(instrument);
        var multiplier = await _storage.GetMultiplier(key);
        _logger.LogDebug("Loaded price-step multiplier {Multiplier} for {Instrument}", multiplier, instrument.DisplayName);
        return multiplier;
    }

    public async Task<int> Increment(Instrument instrument, int currentMultiplier)
    {
        // At 1000 the result stays 1000 but is still saved and logged; a current value of 0
        // becomes 1.
        var newValue = Math.Min(MaxMultiplier, currentMultiplier + 1);
        await Save(instrument, newValue);
        _logger.LogInformation("Incremented price-step multiplier {Old}→{New} for {Instrument}",
            currentMultiplier, newValue, instrument.DisplayName);
        return newValue;
    }

    public async Task<int> Decrement(Instrument instrument, int currentMultiplier)
    {
        var newValue = Math.Max(MinMultiplier, currentMultiplier - 1);
        // At the floor (1 stays 1) nothing is written or logged, and the unchanged value is
        // returned.
        if (newValue == currentMultiplier) return currentMultiplier;

        await Save(instrument, newValue);
        _logger.LogInformation("Decremented price-step multiplier {Old}→{New} for {Instrument}",
            currentMultiplier, newValue, instrument.DisplayName);
        return newValue;
    }

    public async Task Save(Instrument instrument, int multiplier)
    {
        var key = ToStorageKey(instrument);
        // The clamp also covers direct callers: Save(x, 5000) stores 1000 and Save(x, 0) stores 1.
        var clamped = Math.Clamp(multiplier, MinMultiplier, MaxMultiplier);
        await _storage.SaveMultiplier(key, clamped);
    }

    /// <summary>
    /// Fields are pipe-separated, so instruments that differ only by market type get separate
    /// entries.
    /// </summary>
    private static string ToStorageKey(Instrument instrument)
        => $"{instrument.ExchangeId}|{instrument.Symbol.Value}|{instrument.MarketType}";
}

/*
 * Keeps an in-memory map from an exchange id and market type to one position stream service.
 * Register fills it, and GetService, SupportsPositions and GetAll read it. Every lookup builds the
 * same composite string key that Register builds, so the exchange id part is matched without
 * regard to case.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Position;

/// <summary>
/// Реестр сервисов потоков позиций по (exchangeId, marketType).
/// </summary>
public sealed class PositionStreamServiceFactory : IPositionStreamServiceFactory {
    private readonly ILogger<PositionStreamServiceFactory> logger;
    /// <summary>
    /// Keys come from Key, and the OrdinalIgnoreCase comparer makes "Binance" and "binance" with
    /// the same market type one entry.
    /// </summary>
    private readonly Dictionary<string, IPositionStreamService> map = new(StringComparer.OrdinalIgnoreCase);

    public PositionStreamServiceFactory(ILogger<PositionStreamServiceFactory> logger) {
        this.logger = logger ?? throw new ArgumentNullException(c.hy.cas());
    }

    public void Register(string exchangeId, MarketType marketType, IPositionStreamService service) {
        string key = Key(exchangeId, marketType);
        // The indexer replaces any service already registered under the key. A null service throws
        // before the map is touched.
        map[key] = service ?? throw new ArgumentNullException(c.hy.cat());
        logger.LogInformation(c.hy.cid(), exchangeId, marketType);
    }

    public IPositionStreamService? GetService(string exchangeId, MarketType marketType) {
        if (map.TryGetValue(Key(exchangeId, marketType), out IPositionStreamService? value)) {
            return value;
        }

        // A miss is not an error: callers get null, and only a debug entry is logged.
        logger.LogDebug(c.hy.cie(), exchangeId, marketType);
        return null;
    }

    public bool SupportsPositions(string exchangeId, MarketType marketType) =>
        map.ContainsKey(Key(exchangeId, marketType));

    public IEnumerable<(string exchangeId, MarketType marketType, IPositionStreamService service)> GetAll() {
        foreach (KeyValuePair<string, IPositionStreamService> pair in map) {
            (string exchangeId, MarketType marketType) = Parse(pair.Key);
            yield return (exchangeId, marketType, pair.Value);
        }
    }

    private static string Key(string exchangeId, MarketType marketType) => exchangeId + c.hy.ccp() + marketType;

    private static (string exchangeId, MarketType marketType) Parse(string key) {
        // Splits at the last colon. The text before it becomes the exchange id, and the text after
        // it is handed to Enum.Parse as a MarketType member name.
        int sep = key.LastIndexOf(':');
        string id = key[..sep];
        MarketType type = Enum.Parse<MarketType>(key[(sep + 1)..]);
        return (id, type);
    }
}

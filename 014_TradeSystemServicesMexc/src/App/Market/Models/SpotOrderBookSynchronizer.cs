/*
 * Spot-market variant of the shared MEXC order-book synchronizer. It passes the "spot" label to
 * the base class and keeps a processed-index counter that is reset to zero before each
 * reinitialization. A static helper turns one JSON batch's array of price/volume entries into
 * order-book levels.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.MarketData;

namespace App.Market.Models;

/// <summary>
/// MEXC-specific order-book synchronizer for spot markets.
/// </summary>
internal sealed class SpotOrderBookSynchronizer : BaseMexcOrderBookSynchronizer
{
    protected override string MarketTypeLabel => "spot";

    private int _lastProcessedIndex;

    public SpotOrderBookSynchronizer(
        Symbol tradeSymbol,
        System.Reactive.Subjects.Subject<OrderBookUpdate> updateSubject,
        IOrderBookSnapshotProvider snapshotProvider,
        ILogger logger)
        : base(tradeSymbol, updateSubject, snapshotProvider, logger)
    {
    }

    protected override void OnBeforeReinitialize() => _lastProcessedIndex = 0;

    private static List<OrderBookLevel> ParseSpotLevels(JsonElement batchElement, string fieldName)
    {
        var levels = new List<OrderBookLevel>();
        // A batch without the requested field yields an empty list rather than an error.
        if (!batchElement.TryGetProperty(fieldName, out var levelsElement))
            return levels;

        foreach (var lvl in levelsElement.EnumerateArray())
        {
            string? p = null;
            string? q = null;

            if (lvl.TryGetProperty("p", out var px))
                p = px.GetString();
            if (lvl.TryGetProperty("v", out var qx))
                q = qx.GetString();

            // A level is added only if both "p" and "v" parse as invariant-culture decimals; an
            // entry missing either is skipped silently.
            if (decimal.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out var price) &&
                decimal.TryParse(q, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty))
            {
                levels.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
            }
        }

        return levels;
    }
}

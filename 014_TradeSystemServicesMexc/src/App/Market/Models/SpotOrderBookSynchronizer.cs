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

    /// <summary>
    /// Reset whenever the book is reinitialised, so a fresh snapshot starts counting from the
    /// beginning.
    /// </summary>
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

    /// <summary>
    /// Reads an aggregated depth push as the protocol hands it on (the protobuf body in JSON form):
    /// {"asks":[{"price","quantity"}],"bids":[...],"fromVersion","toVersion","_sendTime"}.
    /// A payload that is not such an object gives null and is dropped.
    /// </summary>
    protected override OrderBookDiff? DeserializeDiff(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!TryReadVersion(root, "fromVersion", out var fromVersion) || !TryReadVersion(root, "toVersion", out var toVersion))
                return null;

            long? eventTimeMs = root.TryGetProperty("_sendTime", out var sendTime) && sendTime.TryGetInt64(out var ms) ? ms : null;
            return new OrderBookDiff(fromVersion, toVersion, ParseSpotLevels(root, "bids"), ParseSpotLevels(root, "asks"), eventTimeMs);
        }
        catch (JsonException ex)
        {
            Logger.LogWarning(ex, "[MEXC spot] {Symbol} depth push could not be read", Symbol.Value);
            return null;
        }
    }

    /// <summary>
    /// Versions run on without a break: a diff whose versions end at or before the book's is stale
    /// and skipped; the first diff after a snapshot must cover the snapshot's version + 1, and every
    /// later one must start right after the book's version. Anything else is a gap and resyncs.
    /// </summary>
    protected override void ValidateAndApplyDiff(OrderBookDiff diff)
    {
        if (diff.LastUpdateId <= LastUpdateId)
            return;

        var follows = _lastProcessedIndex == 0
            ? diff.FirstUpdateId <= LastUpdateId + 1
            : diff.FirstUpdateId == LastUpdateId + 1;
        if (!follows)
        {
            OnGapDetected(diff);
            return;
        }

        ApplyDiff(diff);
        _lastProcessedIndex++;
    }

    private static bool TryReadVersion(JsonElement root, string name, out long version)
    {
        version = 0;
        if (!root.TryGetProperty(name, out var element))
            return false;
        return element.ValueKind == JsonValueKind.Number
            ? element.TryGetInt64(out version)
            : long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
    }

    /// <summary>
    /// Reads an array of objects with string fields "price" and "quantity" (the protobuf JSON names);
    /// a missing field gives an empty list.
    /// </summary>
    private static List<OrderBookLevel> ParseSpotLevels(JsonElement batchElement, string fieldName)
    {
        var levels = new List<OrderBookLevel>();
        if (!batchElement.TryGetProperty(fieldName, out var levelsElement))
            return levels;

        foreach (var lvl in levelsElement.EnumerateArray())
        {
            string? p = null;
            string? q = null;

            if (lvl.TryGetProperty("price", out var px))
                p = px.GetString();
            if (lvl.TryGetProperty("quantity", out var qx))
                q = qx.GetString();

            // Levels whose price or quantity is missing or unparsable are dropped silently rather
            // than failing the whole batch.
            if (decimal.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out var price) &&
                decimal.TryParse(q, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty))
            {
                levels.Add(new OrderBookLevel(new Price(price), new Quantity(qty)));
            }
        }

        return levels;
    }
}

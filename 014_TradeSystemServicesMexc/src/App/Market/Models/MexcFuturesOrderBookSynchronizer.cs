/*
 * Provides the futures flavour of an order book synchronizer built on a shared base class. It
 * supplies the market-type label and clears its own synchronized update id before each
 * reinitialization. It also has a helper that reads one JSON property holding an array of [price,
 * quantity] pairs and turns it into order book levels.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using App.Strings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Enums.Client;
using TradeSystem.Core.OrderBook;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Services.Mexc.Common;

namespace App.Market.Models;

internal sealed class MexcFuturesOrderBookSynchronizer : BaseMexcOrderBookSynchronizer
{
    private int _synchronizedUpdateId;

    protected override string MarketTypeLabel => StringTable.GetString510();

    public MexcFuturesOrderBookSynchronizer(
        Symbol symbol,
        System.Reactive.Subjects.Subject<OrderBookUpdate> subject,
        IOrderBookSnapshotProvider snapshotProvider,
        ILogger logger)
        : base(symbol, subject, snapshotProvider, logger)
    {
    }

    protected override void OnBeforeReinitialize()
    {
        // Reset so that the next synchronization starts again from zero.
        _synchronizedUpdateId = 0;
    }

    private static List<OrderBookLevel> ParseLevels(System.Text.Json.JsonElement root, string propertyName)
    {
        var levels = new List<OrderBookLevel>();
        // A missing property gives an empty list instead of an exception.
        if (!root.TryGetProperty(propertyName, out var arr))
        {
            return levels;
        }

        foreach (var item in arr.EnumerateArray())
        {
            // Entries with fewer than two elements are skipped.
            if (item.GetArrayLength() < 2)
            {
                continue;
            }

            var price = item[0].GetDecimal();
            var quantity = item[1].GetDecimal();

            // Quantity is not checked, so for [[101.5, 2], [0, 3], [99, 0]] the levels at 101.5
            // and 99 are kept and only the zero-price entry is dropped.
            if (price > decimal.Zero)
            {
                levels.Add(new OrderBookLevel(new Price(price), new Quantity(quantity)));
            }
        }

        return levels;
    }
}

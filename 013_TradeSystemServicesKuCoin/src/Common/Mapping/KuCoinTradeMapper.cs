/*
 * Maps KuCoin trades from two sources into Trade values. MapWs parses one raw WebSocket message
 * and reads the fields of its d object. MapRest walks an already parsed REST array and takes the
 * symbol from the caller. Both methods read the side through ReadSide.
 */
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.KuCoin.Common.Mapping;

/// <summary>
/// Сделки KuCoin UTA: WS-событие канала trade
/// <c>{"T":"trade","d":{"s":"BTC-USDT","p":"85636.7","q":"0.01","S":"buy","t":1778493540123,"i":"123"}}</c>
/// и список REST <c>/api/ua/v2/market/trade</c> (<c>tradeId, price, size, side, ts</c>).
/// </summary>
internal static class KuCoinTradeMapper
{
    /// <summary>Сделка из WS-события; null, если событие не сделка или поля не читаются.</summary>
    public static Trade? MapWs(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A non-object root or a missing or non-object d gives null rather than an exception.
        // Invalid JSON still throws from Parse.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("d", out var d) || d.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var symbol = KuCoinJson.ReadString(d, "s");
        // Symbol, price, quantity and time are required. Any of them missing drops the event.
        if (string.IsNullOrEmpty(symbol)
            || !KuCoinJson.ReadDecimal(d, "p", out var price)
            || !KuCoinJson.ReadDecimal(d, "q", out var quantity)
            || !KuCoinJson.ReadUnixMs(d, "t", out var ms))
        {
            return null;
        }

        // The result of reading the id is ignored, so a trade with a missing or unreadable i is
        // still returned with whatever id the read leaves.
        KuCoinJson.ReadInt64(d, "i", out var id);
        return new Trade(new Symbol(symbol), new Price(price), new Quantity(quantity),
            DateTimeOffset.FromUnixTimeMilliseconds(ms), ReadSide(d, "S"), id);
    }

    /// <summary>Сделки из REST-списка; нечитаемые строки пропускаются.</summary>
    public static IReadOnlyList<Trade> MapRest(JsonElement list, string symbol)
    {
        // The list is sized to the array length up front. A non-array input gives an empty list,
        // not null.
        var trades = new List<Trade>(list.ValueKind == JsonValueKind.Array ? list.GetArrayLength() : 0);
        if (list.ValueKind != JsonValueKind.Array)
        {
            return trades;
        }

        foreach (var item in list.EnumerateArray())
        {
            // A bad row is skipped, so the result can be shorter than the input.
            if (!KuCoinJson.ReadDecimal(item, "price", out var price)
                || !KuCoinJson.ReadDecimal(item, "size", out var quantity)
                || !KuCoinJson.ReadUnixMs(item, "ts", out var ms))
            {
                continue;
            }

            KuCoinJson.ReadInt64(item, "tradeId", out var id);
            trades.Add(new Trade(new Symbol(symbol), new Price(price), new Quantity(quantity),
                DateTimeOffset.FromUnixTimeMilliseconds(ms), ReadSide(item, "side"), id));
        }

        return trades;
    }

    /// <summary>
    /// Only "sell", in any case, gives Sell. A missing or unknown side counts as Buy.
    /// </summary>
    private static TradeSide ReadSide(JsonElement parent, string name) =>
        string.Equals(KuCoinJson.ReadString(parent, name), "sell", StringComparison.OrdinalIgnoreCase)
            ? TradeSide.Sell
            : TradeSide.Buy;
}

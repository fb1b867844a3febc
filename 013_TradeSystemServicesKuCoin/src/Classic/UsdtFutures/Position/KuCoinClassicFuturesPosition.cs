using System.Text.Json;
using TradeSystem.Core.Account;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Position;

/// <summary>
/// Позиция KuCoin Futures из ответа позиций.
/// `Isolated` из `marginMode`/`crossMode`. `currentQty` в контрактах — переводится в штуки умножением на множитель контракта.
/// </summary>
public sealed class KuCoinClassicFuturesPosition : IMarginPosition
{
    public string Symbol { get; }

    public decimal EntryPrice { get; }

    /// <summary>Размер позиции в штуках: отрицательный у SHORT.</summary>
    public decimal PositionAmt { get; }

    public decimal UnrealizedProfit { get; }

    /// <summary>
    /// Derived from the converted amount, so a nonzero currentQty with a contract size of 0 counts
    /// as no position.
    /// </summary>
    public bool HasPosition => PositionAmt != 0m;

    public int Leverage { get; }

    public string PositionSide { get; }

    public bool Isolated { get; }

    /// <summary>
    /// Размер позиции в контрактах, как `currentQty`.
    /// </summary>
    public decimal SizeContracts { get; }

    public KuCoinClassicFuturesPosition(string symbol, decimal entryPrice, decimal positionAmt, decimal unrealizedProfit, int leverage, bool isolated, decimal sizeContracts)
    {
        Symbol = symbol;
        EntryPrice = entryPrice;
        PositionAmt = positionAmt;
        UnrealizedProfit = unrealizedProfit;
        Leverage = leverage;
        Isolated = isolated;
        SizeContracts = sizeContracts;
        // Zero size is labelled LONG; check HasPosition before trusting the side.
        PositionSide = positionAmt < 0m ? "SHORT" : "LONG";
    }

    /// <summary>`contractSize` — множитель контракта символа, на который умножается `currentQty`. `null`, если в строке нет символа.</summary>
    public static KuCoinClassicFuturesPosition? FromJson(JsonElement item, decimal contractSize)
    {
        var symbol = KuCoinJson.ReadString(item, "symbol");
        if (string.IsNullOrEmpty(symbol))
        {
            return null;
        }

        var qtyContracts = KuCoinJson.ReadDecimalOrDefault(item, "currentQty");

        // Example: currentQty -3 contracts with contractSize 0.01 gives PositionAmt -0.03, a
        // short.
        var qty = qtyContracts * contractSize;
        var marginMode = KuCoinJson.ReadString(item, "marginMode");

        //`marginMode` есть не во всех ответах — иначе режим берётся из `crossMode`
        var isolated = !string.IsNullOrEmpty(marginMode)
            ? string.Equals(marginMode, "ISOLATED", StringComparison.OrdinalIgnoreCase)
            : !KuCoinJson.ReadBool(item, "crossMode");

        var leverage = KuCoinJson.ReadDecimalOrDefault(item, "leverage");
        if (leverage <= 0)
        {
            leverage = KuCoinJson.ReadDecimalOrDefault(item, "realLeverage");
        }

        var entryPrice = KuCoinJson.ReadDecimalOrDefault(item, "avgEntryPrice");
        var pnl = KuCoinJson.ReadDecimalOrDefault(item, "unrealisedPnl");

        // Leverage is rounded here with banker's rounding by default: 2.5 becomes 2, 3.5 becomes
        // 4.
        return new KuCoinClassicFuturesPosition(symbol, entryPrice, qty, pnl, (int)decimal.Round(leverage), isolated, qtyContracts);
    }

    /// <summary>Пустая позиция по символу.</summary>
    public static KuCoinClassicFuturesPosition Empty(string symbol) => new(symbol, 0m, 0m, 0m, 0, false, 0m);
}

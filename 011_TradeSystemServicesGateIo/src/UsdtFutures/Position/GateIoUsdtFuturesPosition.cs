using System.Text.Json;
using TradeSystem.Core.Account;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.UsdtFutures.Position;

/// <summary>
/// USDT-фьючерсная позиция Gate.io (<c>IPosition</c> / <c>IMarginPosition</c>).
/// REST <c>/futures/usdt/positions</c> и WS-канал <c>futures.positions</c> дают <c>size</c> в контрактах;
/// <c>PositionAmt</c> — <c>size × contractSize</c> (базовые монеты).
/// </summary>
public sealed class GateIoUsdtFuturesPosition : IMarginPosition
{
    public string Symbol { get; }

    /// <summary>Цена входа (volume-weighted).</summary>
    public decimal EntryPrice { get; }

    /// <summary>Размер позиции в базовых монетах (со знаком: <c>&gt;0</c> лонг, <c>&lt;0</c> шорт).</summary>
    public decimal PositionAmt { get; }

    /// <summary>Нереализованный PnL в валюте сеттлмента (USDT).</summary>
    public decimal UnrealizedProfit { get; }

    /// <summary>
    /// A flat position (zero amount) still counts as a position object; only a non-zero amount
    /// counts as open.
    /// </summary>
    public bool HasPosition => PositionAmt != 0m;

    /// <summary>Плечо позиции (биржа отдаёт как decimal — усекаем до int).</summary>
    public int Leverage { get; }

    /// <summary>
    /// Сторона в строковом формате Binance (<c>"LONG"</c> / <c>"SHORT"</c>).
    /// Gate.io знак <c>size</c> &gt; 0 — лонг, &lt; 0 — шорт.
    /// </summary>
    public string PositionSide { get; }

    /// <summary>
    /// <c>true</c> — позиция в isolated margin (<c>leverage &gt; 0</c>); <c>false</c> — cross (<c>leverage = 0</c>).
    /// </summary>
    public bool Isolated { get; }

    /// <summary>Размер позиции в <b>биржевых</b> контрактах (со знаком).</summary>
    public decimal SizeContracts { get; }

    public GateIoUsdtFuturesPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit,
        int leverage,
        bool isolated,
        decimal sizeContracts)
    {
        Symbol = symbol;
        EntryPrice = entryPrice;
        PositionAmt = positionAmt;
        UnrealizedProfit = unrealizedProfit;
        Leverage = leverage;
        Isolated = isolated;
        SizeContracts = sizeContracts;
        // Zero amount maps to "LONG", so an empty position reports LONG; check HasPosition before
        // trusting the side.
        PositionSide = positionAmt < 0 ? "SHORT" : "LONG";
    }

    /// <summary>
    /// Парсинг одной позиции из REST <c>GET /futures/usdt/positions</c> или WS <c>futures.positions</c>.
    /// Биржевой <c>size</c> — в контрактах, масштабируется на <paramref name="contractSize"/> (базовая монета/контракт).
    /// Без <c>contract</c> возвращает <c>null</c>; остальные поля при отсутствии — 0.
    /// </summary>
    public static GateIoUsdtFuturesPosition FromJson(JsonElement item, decimal contractSize)
    {
        var contract = GateIoJson.ReadString(item, "contract");
        if (string.IsNullOrEmpty(contract))
        {
            return null;
        }

        // Missing size reads as 0, which yields a position with HasPosition false rather than
        // null.
        var sizeContracts = GateIoJson.ReadDecimalOrDefault(item, "size");
        var leverage = GateIoJson.ReadDecimalOrDefault(item, "leverage");

        // leverage > 0 — изолированная маржа, = 0 — cross: тогда плечо берём из cross_leverage_limit.
        var isolated = leverage > 0m;
        var effectiveLeverage = isolated
            ? leverage
            : GateIoJson.ReadDecimalOrDefault(item, "cross_leverage_limit");

        // Example: size -3 contracts with contractSize 0.01 gives PositionAmt -0.03 and side
        // SHORT; leverage 12.7 is stored as 12.
        return new GateIoUsdtFuturesPosition(
            symbol: contract,
            entryPrice: GateIoJson.ReadDecimalOrDefault(item, "entry_price"),
            positionAmt: sizeContracts * contractSize, // контракты → базовые монеты
            unrealizedProfit: GateIoJson.ReadDecimalOrDefault(item, "unrealised_pnl"),
            leverage: (int)decimal.Truncate(effectiveLeverage),
            isolated: isolated,
            sizeContracts: sizeContracts);
    }

    /// <summary>Пустая позиция (нет открытой позиции по символу).</summary>
    public static GateIoUsdtFuturesPosition Empty(string symbol)
    {
        // Leverage 0 and isolated false mark this as a cross placeholder with no exchange data
        // behind it.
        return new GateIoUsdtFuturesPosition(symbol, 0m, 0m, 0m, 0, false, 0m);
    }
}

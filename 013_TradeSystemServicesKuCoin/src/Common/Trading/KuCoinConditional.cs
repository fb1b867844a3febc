using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.KuCoin.Common.Trading;

/// <summary>
/// Направление триггера условных ордеров KuCoin: <c>"UP"</c> — срабатывание при цене не ниже
/// триггера, <c>"DOWN"</c> — при цене не выше триггера.
/// </summary>
internal static class KuCoinConditional
{
    public const string Up = "UP";
    public const string Down = "DOWN";

    /// <summary>Направление для вида ордера на указанной стороне: стоп продажи — вниз, тейк продажи — вверх.</summary>
    public static string DirectionFor(ActiveOrderKind kind, OrderSide side) => kind switch
    {
        ActiveOrderKind.StopLoss => side == OrderSide.Sell ? Down : Up,
        ActiveOrderKind.TakeProfit => side == OrderSide.Sell ? Up : Down,
        _ => side == OrderSide.Buy ? Up : Down,
    };

    /// <summary>
    /// Направление для отложенного ордера: триггер выше лучшего ask — вверх, ниже лучшего bid —
    /// вниз; без данных стакана — по стороне.
    /// </summary>
    public static string DirectionForPending(OrderSide side, decimal trigger, decimal? bestBid, decimal? bestAsk)
    {
        if (bestAsk is > decimal.Zero && trigger > bestAsk.Value) return Up;
        if (bestBid is > decimal.Zero && trigger < bestBid.Value) return Down;
        return DirectionFor(ActiveOrderKind.PendingStop, side);
    }

    /// <summary>Вид условного ордера по стороне, направлению и признаку закрытия позиции.</summary>
    public static ActiveOrderKind Infer(OrderSide side, string? direction, bool reduceOnly)
    {
        if (!reduceOnly)
            return ActiveOrderKind.PendingStop;
        bool up = string.Equals(direction, Up, StringComparison.OrdinalIgnoreCase);
        return side == OrderSide.Sell
            ? (up ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss)
            : (up ? ActiveOrderKind.StopLoss : ActiveOrderKind.TakeProfit);
    }
}

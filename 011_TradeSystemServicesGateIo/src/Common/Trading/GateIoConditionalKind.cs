using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.Trading
{
    /// <summary>
    /// Правила триггера условных ордеров GateIo: <c>rule = ">="</c> — срабатывание при цене
    /// не ниже триггера, <c>rule = "&lt;="</c> — при цене не выше триггера.
    /// </summary>
    internal static class GateIoConditionalKind
    {
        public const string RuleGte = ">=";
        public const string RuleLte = "<=";

        /// <summary>Правило GateIo для вида ордера на указанной стороне.</summary>
        public static string RuleFor(ActiveOrderKind kind, OrderSide side) => kind switch
        {
            ActiveOrderKind.StopLoss => side == OrderSide.Sell ? RuleLte : RuleGte,
            ActiveOrderKind.TakeProfit => side == OrderSide.Sell ? RuleGte : RuleLte,
            _ => side == OrderSide.Buy ? RuleGte : RuleLte,
        };

        /// <summary>Сторона ордера по виду и правилу (обратное к <see cref="RuleFor"/>).</summary>
        public static OrderSide SideFor(ActiveOrderKind kind, string? rule)
        {
            // Any rule other than exactly ">=", including null, counts as "<=".
            bool gte = rule == RuleGte;
            return kind switch
            {
                ActiveOrderKind.StopLoss => gte ? OrderSide.Buy : OrderSide.Sell,
                ActiveOrderKind.TakeProfit => gte ? OrderSide.Sell : OrderSide.Buy,
                _ => gte ? OrderSide.Buy : OrderSide.Sell,
            };
        }

        /// <summary>
        /// Правило для ожидающего ордера: триггер выше лучшего ask — ">=", ниже лучшего bid —
        /// "&lt;="; без данных стакана — правило по стороне.
        /// </summary>
        public static string RuleForPending(OrderSide side, decimal trigger, decimal? bestBid, decimal? bestAsk)
        {
            // A missing or non-positive bid or ask is ignored. For example, with bid 100, ask 101
            // and trigger 105 the rule is ">="; with trigger 95 it is "<=".
            if (bestAsk is > decimal.Zero && trigger > bestAsk.Value) return RuleGte;
            if (bestBid is > decimal.Zero && trigger < bestBid.Value) return RuleLte;
            // This fallback is used when the trigger is inside the spread or book data is absent.
            return RuleFor(ActiveOrderKind.PendingStop, side);
        }

        /// <summary>Вид условного ордера по стороне, правилу и признаку закрытия позиции.</summary>
        public static ActiveOrderKind Infer(OrderSide side, string? rule, bool closesPosition)
        {
            bool gte = rule == RuleGte;
            // For closing orders this inverts RuleFor. For example, Sell with ">=" gives
            // TakeProfit and Sell with "<=" gives StopLoss.
            if (closesPosition)
                return side == OrderSide.Sell ? (gte ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss)
                    : (gte ? ActiveOrderKind.StopLoss : ActiveOrderKind.TakeProfit);
            // A non-closing Buy is always PendingStop, whatever the rule.
            return side == OrderSide.Sell ? (gte ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss) : ActiveOrderKind.PendingStop;
        }

        /// <summary>Тип ордера по виду условного ордера и признаку лимитного исполнения.</summary>
        public static OrderType OrderTypeFor(ActiveOrderKind kind, bool isLimit)
        {
            if (kind == ActiveOrderKind.TakeProfit) return isLimit ? OrderType.TakeProfitLimit : OrderType.TakeProfit;
            // Every kind other than TakeProfit, PendingStop included, maps to a stop-loss order
            // type.
            return isLimit ? OrderType.StopLossLimit : OrderType.StopLoss;
        }
    }
}

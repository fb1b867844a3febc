using System;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading
{
    /// <summary>
    /// Маппер <see cref="IUserTrade"/> → <see cref="PositionFill"/>.
    /// Преобразует сделку в формат, пригодный для <see cref="AverageCostCalculator"/>:
    /// - переводит количество в базовую валюту умножением на размер контракта;
    /// - вычитает комиссию из количества, если она взимается в базовой валюте.
    /// </summary>
    public static class PositionFillMapper
    {
        /// <summary>Преобразует сделку в PositionFill.</summary>
        /// <param name="trade">Сделка из UserData.</param>
        /// <param name="baseAsset">Базовая валюта пары (для вычета комиссии в базе).</param>
        /// <param name="contractSize">Размер контракта в базовой валюте; 1 — количество уже в базе.</param>
        public static PositionFill FromUserTrade(IUserTrade trade, string baseAsset, decimal contractSize = 1m)
        {
            // Example: 2 contracts of size 0.5 with a commission of 0.01 in the base asset give
            // 0.99.
            var remainingBase = trade.Quantity * contractSize;
            // The asset names are compared ignoring case. An empty baseAsset turns off the
            // commission deduction.
            if (!string.IsNullOrEmpty(baseAsset) &&
                string.Equals(trade.CommissionAsset, baseAsset, StringComparison.OrdinalIgnoreCase))
            {
                // Комиссия в базовой валюте уменьшает полученное количество.
                remainingBase -= trade.Commission;
            }

            return new PositionFill(trade.Side, trade.Price, remainingBase, trade.Time);
        }
    }
}

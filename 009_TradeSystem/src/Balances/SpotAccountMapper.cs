/*
 * Converts a Bitget spot account-channel WebSocket message into one
 * BitgetSpotAccountPositionUpdate that holds a SimpleBalance for each coin entry.
 * ConvertAccountUpdate reads the data entries and parses their numeric strings with the two
 * private helpers, which return zero on empty or malformed text. It stamps the update with the
 * newest entry update time, or with the message timestamp when no entry has one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TradeSystem.Core.Account;
using TradeSystem.Services.Bitget.Spot.UserData;
using TradeSystem.Services.Bitget.Spot.UserData.Dto;

namespace Balances
{
    /// <summary>
    /// Bitget Spot WebSocket 계정 메시지(account 채널) → IBalance 매핑 헬퍼
    /// </summary>
    internal static class SpotAccountMapper
    {
        public static BitgetSpotAccountPositionUpdate? ConvertAccountUpdate(
            BitgetSpotAccountWsMessage message)
        {
            // A message with no entries produces no update at all, rather than an empty one.
            if (message.Data == null || message.Data.Count == 0) return null;

            var balances = new List<IBalance>(message.Data.Count);
            long latestTs = 0;

            foreach (var item in message.Data)
            {
                if (string.IsNullOrEmpty(item.Coin)) continue;

                // available: 주문 가능한 잔고, frozen+locked: 주문/전송 중인 잔고
                var free = ParseDecimal(item.Available);
                // For example, frozen "2.5" and an empty locked value give 2.5 + 0 = 2.5.
                var locked = ParseDecimal(item.Frozen) + ParseDecimal(item.Locked);

                balances.Add(new SimpleBalance(item.Coin, free, locked));

                var ts = ParseLong(item.UTime);
                if (ts > latestTs) latestTs = ts;
            }

            // This is reached when every entry lacked a coin name.
            if (balances.Count == 0) return null;

            // If the entry times were "100" and "abc", latestTs is 100; if none parse to a
            // positive value, the message Ts is used instead.
            var timestamp = latestTs > 0 ? latestTs : message.Ts;
            return new BitgetSpotAccountPositionUpdate(timestamp, balances);
        }

        private static decimal ParseDecimal(string? str)
        {
            if (string.IsNullOrEmpty(str)) return 0m;
            return decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }

        private static long ParseLong(string? str)
        {
            if (string.IsNullOrEmpty(str)) return 0;
            return long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}

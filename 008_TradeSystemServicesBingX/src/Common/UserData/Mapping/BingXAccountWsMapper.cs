/*
 * Turns a deserialized BingX ACCOUNT_UPDATE event into the core IAccountPositionUpdate. Each
 * balance entry becomes free, locked and total amounts, and each position entry goes through
 * BingXUsdtFuturesPosition.FromWsPosition. Numeric strings pass through Parse, so a missing or
 * unparseable number becomes 0 instead of raising an error. The result types are private and
 * immutable, and each call builds a new set of them.
 */
using System.Globalization;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common.UserData.Dto;
using TradeSystem.Services.BingX.UsdtFutures.Position;

namespace TradeSystem.Services.BingX.Common.UserData.Mapping;

/// <summary>
/// ACCOUNT_UPDATE BingX (спот и фьючерсы) → <see cref="IAccountPositionUpdate"/>.
/// Баланс: Total = <c>wb</c>, Free = <c>cw</c> (без <c>cw</c> — весь кошелёк), Locked = разница.
/// </summary>
public static class BingXAccountWsMapper
{
    public static IAccountPositionUpdate? Map(BingXAccountWsEvent? wsEvent)
    {
        // An event without its "a" block carries nothing to apply.
        if (wsEvent?.Account is null)
            return null;

        var balances = new List<IBalance>();
        // A missing B or P list is treated as empty, so an event carrying only a reason still
        // yields an update, with empty lists.
        foreach (var b in wsEvent.Account.Balances ?? [])
        {
            if (string.IsNullOrEmpty(b.Asset)) continue;
            var total = Parse(b.WalletBalance);
            // Only a null or empty cw falls back to the wallet total; a cw that is present but
            // unparseable parses to 0, which leaves Free at 0 and Locked equal to Total.
            var free = string.IsNullOrEmpty(b.CrossWalletBalance) ? total : Parse(b.CrossWalletBalance);
            // Locked is clamped at zero: wb 100 and cw 80 give Locked 20, while cw 120 gives Free
            // 120, Locked 0 and Total 100.
            balances.Add(new Balance(b.Asset, free, Math.Max(0m, total - free), total));
        }

        var positions = new List<IPosition>();
        foreach (var p in wsEvent.Account.Positions ?? [])
        {
            // Entries without a symbol are dropped, so the result can be shorter than the P list.
            if (string.IsNullOrEmpty(p.Symbol)) continue;
            positions.Add(BingXUsdtFuturesPosition.FromWsPosition(p));
        }

        return new AccountPositionUpdate(
            wsEvent.EventType ?? "ACCOUNT_UPDATE",
            wsEvent.EventTime,
            balances,
            positions,
            wsEvent.Account.Reason);
    }

    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0m;

    private sealed class Balance(string asset, decimal free, decimal locked, decimal total) : IBalance
    {
        public string Asset { get; } = asset;
        public decimal Free { get; } = free;
        public decimal Locked { get; } = locked;
        public decimal Total { get; } = total;
    }

    private sealed class AccountPositionUpdate(
        string eventType,
        long eventTime,
        IReadOnlyList<IBalance> balances,
        IReadOnlyList<IPosition> positions,
        string? updateReason)
        : IAccountPositionUpdate
    {
        public string EventType { get; } = eventType;
        public long EventTime { get; } = eventTime;
        // BingX sends one time per event, so it also stands for the account's last update.
        public long LastAccountUpdateTime { get; } = eventTime;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
        public IReadOnlyList<IPosition> Positions { get; } = positions;
        public string? UpdateReason { get; } = updateReason;
    }
}

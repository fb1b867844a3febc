/*
 * Immutable balance of one asset. Each value is stored exactly as passed in, and Total is not
 * computed from Free and Locked.
 */
using TradeSystem.Core.Account;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>Остаток одной валюты GateIo (спот или фьючерсный счёт).</summary>
    public sealed class GateIoBalance(string asset, decimal free, decimal locked, decimal total) : IBalance
    {
        public string Asset { get; } = asset;
        public decimal Free { get; } = free;
        public decimal Locked { get; } = locked;
        public decimal Total { get; } = total;
    }
}

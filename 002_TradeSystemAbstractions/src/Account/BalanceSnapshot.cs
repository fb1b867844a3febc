using System;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Account;

/// <summary>
/// MarketType is kept as a string, matching the string key used by ISessionSnapshotStorage.Remove.
/// </summary>
public sealed class BalanceSnapshot
{
    /// <summary>
    /// Defaults are empty rather than null, so a snapshot built without these values still
    /// serialises and compares.
    /// </summary>
    public string ExchangeId { get; init; } = string.Empty;
    public string MarketType { get; init; } = string.Empty;
    public DateTime TimestampUtc { get; init; }
    public Dictionary<string, decimal> Balances { get; init; } = new();
    /// <summary>
    /// Null means the exchange did not report this total; zero is a real balance.
    /// </summary>
    public decimal? TotalWalletBalance { get; init; }
    public decimal? TotalMarginBalance { get; init; }
    public decimal? AvailableBalance { get; init; }

    /// <summary>
    /// Накопительная абсолютная комиссия, списанная за время сессии по данной бирже
    /// и рынку. Не равна текущему балансу asset'а: это сумма комиссий по фактическим
    /// исполнениям. Комиссия может быть в любом asset'е, в котором биржа считает её.
    /// Если данных о комиссии пока не пришло, счётчик равен 0.
    /// </summary>
    public decimal AccumulatedCommission { get; set; }

    /// <summary>
    /// Символ asset'а, в котором измеряется комиссия. UI использует это значение
    /// для подписи рядом с числом.
    /// </summary>
    public string CommissionAsset { get; set; } = "USDT";
}

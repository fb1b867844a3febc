using System.Collections.Generic;
using TradeSystem.Core.Account;
using TradeSystem.Services.Mexc.Futures.Account.Dto;

namespace TradeSystem.Services.Mexc.Futures.Account.Mapping;

/// <summary>
/// Maps MEXC futures account/assets response (list) to IAccountInfo.
/// </summary>
public static class MexcFuturesAccountInfoMapper
{
    /// <summary>
    /// Maps MEXC futures account assets list to account info domain object.
    /// Each balance uses availableBalance as free and frozenBalance as locked.
    /// Aggregates cashBalance, unrealized and availableBalance totals over the mapped currencies.
    /// </summary>
    /// <param name="assets">List of asset DTOs from MEXC futures account/assets (all currencies per account).</param>
    /// <param name="omitZeroBalances">Whether to omit entries with zero equity and zero available balance. Defaults to true.</param>
    /// <returns>Account information with all currency balances.</returns>
    public static MexcFuturesAccountInfo ToDomain(List<MexcFuturesAssetDto> assets, bool omitZeroBalances = true)
    {
        var balances = new List<IBalance>();
        decimal totalBalance = 0m;
        decimal totalUnrealized = 0m;
        decimal totalAvailable = 0m;
        foreach (MexcFuturesAssetDto asset in assets)
        {
            // An entry is dropped only when both equity and available balance are zero, so a
            // currency with only frozen funds and zero equity is still dropped, while one with
            // zero available but non-zero equity is kept.
            if (omitZeroBalances && asset.Equity == 0m && asset.AvailableBalance == 0m)
            {
                continue;
            }
            // Free is the available balance and Locked is the frozen balance, so Total is their
            // sum, not equity or cash balance.
            balances.Add(new MexcFuturesBalance(asset.Currency, asset.AvailableBalance, asset.FrozenBalance));
            // Totals are summed over all kept currencies without conversion, e.g. 100 USDT cash
            // plus 0.5 BTC cash gives 100.5, so they are only meaningful for a single settlement
            // currency.
            totalBalance += asset.CashBalance;
            totalUnrealized += asset.Unrealized;
            totalAvailable += asset.AvailableBalance;
        }
        return new MexcFuturesAccountInfo(balances, totalBalance, totalUnrealized, totalAvailable);
    }
}

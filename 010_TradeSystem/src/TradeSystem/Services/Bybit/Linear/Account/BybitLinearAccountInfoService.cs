/*
 * Builds a snapshot of a linear account from two signed GET requests, one for the wallet and one
 * for positions, which run at the same time and are then mapped into a single IAccountInfo.
 * Credential validation reuses the wallet request and turns a non-zero return code or any
 * exception into false. Mapping reads numeric strings leniently, so unparseable or missing values
 * become zero rather than errors. The coin list can optionally drop zero-balance coins, and flat
 * positions are always dropped.
 */
namespace TradeSystem.Services.Bybit.Linear.Account;

using System.Globalization;
using App.Text;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Dto;
using TradeSystem.Services.Bybit.Linear.Position;

/// <summary>
/// Provides access to USDT perpetual account information on Bybit.
/// </summary>
/// <seealso cref="BaseBybitSignedHttpService" />
/// <seealso cref="IAccountInfoService" />
public sealed class BybitLinearAccountInfoService : BaseBybitSignedHttpService, IAccountInfoService
{
    protected override string MarketTypeLabel => StringTable.GetString174();

    public BybitLinearAccountInfoService(HttpClient httpClient, ILogger<BybitLinearAccountInfoService> logger, IServerTimeSynchronizer? timeSynchronizer) : base(httpClient, logger, timeSynchronizer)
    {
    }

    public async Task<IAccountInfo> GetAccountInfo(ExchangeCredentials credentials, bool omitZeroBalances = true, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.CachedString421());

        // Both requests start before any await, so they overlap; Task.WhenAll rethrows if either
        // fails, so a partial result is never mapped.
        var walletTask = GetSigned<AccountInfoResponse>(StringTable.CachedString422(), StringTable.CachedString423(), credentials, cancellationToken);
        var positionsTask = GetSigned<BybitPositionResponse>(StringTable.CachedString403(), StringTable.CachedString424(),
            credentials, cancellationToken);

        await Task.WhenAll(walletTask, positionsTask);

        // Reading Result here does not block, because WhenAll has already finished both tasks.
        var walletResult = walletTask.Result;
        var positionsResult = positionsTask.Result;

        return MapToAccountInfo(walletResult, positionsResult, omitZeroBalances);
    }

    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.CachedString425());

        try
        {
            var result = await GetSigned<AccountInfoResponse>(StringTable.CachedString422(), StringTable.CachedString423(), credentials, cancellationToken);

            // A response that arrives with a non-zero RetCode yields false without throwing.
            return result.RetCode == 0;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, StringTable.CachedString426());
            return false;
        }
    }

    private static IAccountInfo MapToAccountInfo(AccountInfoResponse walletResult, BybitPositionResponse positionsResult, bool omitZeroBalances)
    {
        var balances = new List<IBalance>();
        // Totals start at zero, so a missing or empty wallet list yields an account with all
        // totals at 0.
        decimal totalWalletBalance = 0, totalUnrealizedProfit = 0, availableBalance = 0;

        if (walletResult.Result?.List != null)
        {
            foreach (var account in walletResult.Result.List)
            {
                // Totals are assigned rather than added, so if the list holds several accounts
                // only the last one's figures remain.
                totalWalletBalance = ParseDecimal(account.TotalWalletBalance);
                totalUnrealizedProfit = ParseDecimal(account.TotalPerpUPL);
                availableBalance = ParseDecimal(account.TotalAvailableBalance);

                if (account.Coin != null)
                {
                    foreach (var coin in account.Coin)
                    {
                        if (string.IsNullOrEmpty(coin.Coin))
                        {
                            continue;
                        }

                        var walletBalance = ParseDecimal(coin.WalletBalance);
                        var availableToWithdraw = ParseDecimal(coin.AvailableToWithdraw);

                        // The filter looks only at the wallet balance: with omitZeroBalances true,
                        // a coin at 0 is dropped; with false, it is kept with zero free and zero
                        // locked.
                        if (omitZeroBalances && walletBalance == 0)
                        {
                            continue;
                        }

                        // Locked is the part of the balance that cannot be withdrawn. For example,
                        // a wallet of 100 with 80 withdrawable gives 20, and one with 120
                        // withdrawable clamps to 0 instead of going negative.
                        var locked = Math.Max(0, walletBalance - availableToWithdraw);
                        balances.Add(new AccountBalance(coin.Coin, availableToWithdraw, locked, walletBalance));
                    }
                }
            }
        }

        var positions = new List<IPosition>();
        if (positionsResult.Result?.List != null)
        {
            foreach (var positionData in positionsResult.Result.List)
            {
                // Every entry is wrapped, but only those reporting HasPosition are kept, which
                // drops flat symbols.
                var position = new BybitLinearPosition(positionData);
                if (position.HasPosition)
                {
                    positions.Add(position);
                }
            }
        }

        return new AccountInfoResult(
            balances,
            positions,
            totalWalletBalance,
            totalUnrealizedProfit,
            availableBalance,
            totalWalletBalance + totalUnrealizedProfit
        );
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts forms such as "1,234.5" or exponents;
    /// null, empty or malformed text returns 0.
    /// </summary>
    private static decimal ParseDecimal(string? value) => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0m;

    private sealed class AccountBalance(string asset, decimal free, decimal locked, decimal total) : IBalance
    {
        public string Asset { get; } = asset;
        public decimal Free { get; } = free;
        public decimal Locked { get; } = locked;
        public decimal Total { get; } = total;
    }

    private sealed class AccountInfoResult(IReadOnlyList<IBalance> balances, IReadOnlyList<IPosition> positions, decimal totalWalletBalance, 
        decimal totalUnrealizedProfit, decimal availableBalance, decimal totalMarginBalance) : IAccountInfo
    {
        /// <summary>
        /// Always true, whatever the responses contained.
        /// </summary>
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
        public IReadOnlyList<IPosition> Positions { get; } = positions;
        public decimal? TotalWalletBalance { get; } = totalWalletBalance;
        public decimal? TotalUnrealizedProfit { get; } = totalUnrealizedProfit;
        public decimal? AvailableBalance { get; } = availableBalance;
        public decimal? TotalMarginBalance { get; } = totalMarginBalance;
    }
}

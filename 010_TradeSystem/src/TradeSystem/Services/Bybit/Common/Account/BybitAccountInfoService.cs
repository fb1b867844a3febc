/*
 * Fetches the Unified account's wallet balances through a signed GET and turns them into the
 * IAccountInfo model. GetAccountInfo and ValidateCredentials send the same request. The first maps
 * the body through MapAccountInfo and ParseDecimal into BalanceItem records, and the second reads
 * only the return code. GetSigned comes from BaseBybitSignedHttpService.
 */
using System.Globalization;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bybit.Common.Constants;

namespace TradeSystem.Services.Bybit.Common.Account;

/// <summary>
/// Bybit V5 implementation of <see cref="IAccountInfoService"/> using the Unified margin account.
/// </summary>
public sealed class BybitAccountInfoService : BaseBybitSignedHttpService, IAccountInfoService
{
    protected override string MarketTypeLabel => BybitConstants.MarketTypeLabels.Futures;

    public BybitAccountInfoService(
        HttpClient httpClient,
        ILogger<BybitAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    { }

    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(BybitAccountInfoLog.FetchingV5);

        var response = await GetSigned<AccountInfoResponse>(
            BybitPaths.WalletBalance, "accountType=UNIFIED",
            credentials, cancellationToken).ConfigureAwait(false);

        return MapAccountInfo(response, omitZeroBalances);
    }

    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(BybitAccountInfoLog.ValidatingV5);

        // Every failure becomes false: an HttpRequestException logs a warning, and anything else,
        // including a cancelled token, logs an error.
        try
        {
            var response = await GetSigned<AccountInfoResponse>(
                BybitPaths.WalletBalance, "accountType=UNIFIED",
                credentials, cancellationToken).ConfigureAwait(false);

            // A non-zero RetCode counts as invalid credentials and is logged with its code and
            // message.
            var isValid = response.RetCode == 0;
            if (isValid)
                Logger.LogInformation(BybitAccountInfoLog.CredentialsValidV5);
            else
                Logger.LogWarning(BybitAccountInfoLog.CredentialsInvalidV5, response.RetCode, response.RetMsg);

            return isValid;
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning(BybitAccountInfoLog.ApiValidationFailed, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, BybitAccountInfoLog.ErrorValidating);
            return false;
        }
    }

    private static IAccountInfo MapAccountInfo(AccountInfoResponse response, bool omitZeroBalances)
    {
        var balances = new List<IBalance>();

        // A missing result or list yields an empty balance list rather than an error, and RetCode
        // is not checked on this path.
        if (response.Result?.List is not null)
        {
            foreach (var account in response.Result.List)
            {
                if (account.Coin is null)
                    continue;

                foreach (var coin in account.Coin)
                {
                    if (string.IsNullOrEmpty(coin.Coin))
                        continue;

                    var walletBalance = ParseDecimal(coin.WalletBalance);
                    var free = ParseDecimal(coin.AvailableToWithdraw);

                    // The zero filter looks only at walletBalance, so a coin with zero balance is
                    // dropped even if its withdrawable amount is non-zero.
                    if (omitZeroBalances && walletBalance == 0)
                        continue;

                    // Locked is wallet balance minus withdrawable, floored at zero. Wallet 10.5
                    // and available 7 give locked 3.5. Available 12 against wallet 10 gives locked
                    // 0, so Free plus Locked can exceed Total.
                    balances.Add(new BalanceItem(
                        coin.Coin,
                        free,
                        Math.Max(0, walletBalance - free),
                        walletBalance));
                }
            }
        }

        // CanTrade is always reported as true, since no permission field is read from the
        // response.
        return new AccountInfo(true, balances);
    }

    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        // NumberStyles.Float with the invariant culture accepts a dot decimal point, a sign and an
        // exponent such as "1.5e-3". Unparsable text, like blank or null input, becomes 0 instead
        // of throwing.
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    private sealed class BalanceItem(string asset, decimal free, decimal locked, decimal total)
        : IBalance
    {
        public string Asset { get; } = asset;
        public decimal Free { get; } = free;
        public decimal Locked { get; } = locked;
        public decimal Total { get; } = total;
    }

    private sealed class AccountInfo(
        bool canTrade,
        IReadOnlyList<IBalance> balances) : IAccountInfo
    {
        public bool CanTrade { get; } = canTrade;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
    }
}

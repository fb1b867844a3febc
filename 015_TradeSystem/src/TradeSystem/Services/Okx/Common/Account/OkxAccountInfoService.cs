using System.Globalization;
using AlgoOrderModels;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Okx.Common.Account;

/// <summary>
/// Represents the OKX account info service for spot market account operations,
/// including balance retrieval and API credential validation.
/// </summary>
public sealed class OkxAccountInfoService : OkxAuthenticatedHttpService, IAccountInfoService
{
    protected override string MarketTypeLabel => "Spot";

    /// <inheritdoc />
    public OkxAccountInfoService(
        HttpClient httpClient,
        ILogger<OkxAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer
        ) : base(httpClient, logger, timeSynchronizer)
    {
    }

    /// <inheritdoc />
    public async Task<IAccountInfo> GetAccountInfo(ExchangeCredentials credentials, bool omitZeroBalances = true, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[Okx][Account] Retrieving account balances");

        // An empty query string requests balances for all currencies; an error response code
        // is raised as an exception rather than mapped to an account.
        var resp = await GetSigned<AccountBalanceResponse>(OkxRestEndpoints.AccountBalance, string.Empty, credentials, cancellationToken);
        if (resp.Code != OkxRestEndpoints.SuccessCode)
            throw new InvalidOperationException($"[Okx][Account] Balance request failed: {resp.Code} - {resp.Msg}");
        return ToAccountInfo(resp, omitZeroBalances);
    }

    /// <inheritdoc />
    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation($"[Okx][Account] Validating credentials - Active Exchange: {nameof(ExchangeName.Okx)}");

        try
        {
            // Any signed call that returns a body is mapped here; success is decided by the
            // response code, not by the call completing.
            var resp = await GetSigned<AccountBalanceResponse>(OkxRestEndpoints.AccountBalance, string.Empty, credentials, cancellationToken);
            bool valid = resp.Code == OkxRestEndpoints.SuccessCode;
            if (valid)
                Logger.LogInformation($"[Okx][Account] Credentials valid");
            else
                Logger.LogWarning("[Okx][Account] Credentials invalid: {Code} - {Msg}", resp.Code, resp.Msg);

            return valid;
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning(ex, $"[Okx][Account] Network error during credential validation");
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"[Okx][Account] Unexpected error during credential validation");
            return false;
        }
    }

    // ── Mapping ───────────────────────────────────────────────────────────────

    private static IAccountInfo ToAccountInfo(AccountBalanceResponse resp, bool omitZeroBalances)
    {
        var balances = new List<IBalance>();

        // Only the first account entry is read; its currency details form
        // one flat balance list.
        if (resp.Data != null && resp.Data.Count > 0)
        {
            // Further account entries, if any, are ignored.
            var account = resp.Data[0];

            if (account.Details != null)
            {
                foreach (var detail in account.Details)
                {
                    // Entries without a currency code are skipped, since each balance is keyed by
                    // its asset.
                    if (string.IsNullOrEmpty(detail.Ccy))
                        continue;

                    // Results of the parse are ignored: a missing, blank or unparsable field
                    // becomes 0, so such an entry looks empty and is dropped when omitZeroBalances
                    // is true.
                    TryParseDecimal(detail.AvailBal, out decimal free);
                    TryParseDecimal(detail.FrozenBal, out decimal locked);
                    TryParseDecimal(detail.Bal, out decimal total);

                    // Uses the parsed total only, so an entry with a zero total but nonzero free
                    // or locked amounts would still be dropped.
                    if (omitZeroBalances && total == 0)
                        continue;

                    balances.Add(new BalanceEntry(detail.Ccy, free, locked, total));
                }
            }
        }

        return new AccountInfo(balances);
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        // Blank input yields 0 without reaching decimal.TryParse.
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        // Invariant culture keeps "." as the decimal point whatever the host locale; exponent and
        // thousands flags also accept values like "1e-8" or "1,000.5".
        return decimal.TryParse(value,
            NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite
            | NumberStyles.AllowLeadingSign
            | NumberStyles.AllowDecimalPoint
            | NumberStyles.AllowThousands
            | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result);
    }

    // ── IAccountInfo / IBalance implementations ───────────────────────────────

    /// <summary>
    /// Represents an OKX spot account containing the list of asset balances.
    /// </summary>
    private sealed class AccountInfo : IAccountInfo
    {
        private readonly IReadOnlyList<IBalance> _balances;

        /// <summary>
        /// Indicates whether trading is allowed for the account. Always true for spot accounts.
        /// </summary>
        public bool CanTrade => true;

        /// <summary>
        /// Gets the list of asset balances for the account.
        /// </summary>
        public IReadOnlyList<IBalance> Balances => _balances;

        public AccountInfo(List<IBalance> balances)
        {
            _balances = balances;
        }
    }

    /// <summary>
    /// Represents the balance of a single asset within an OKX spot account.
    /// </summary>
    private sealed class BalanceEntry : IBalance
    {
        private readonly string _asset;
        private readonly decimal _free;
        private readonly decimal _locked;
        private readonly decimal _total;

        /// <summary>
        /// Gets the asset ticker symbol, e.g. "BTC".
        /// </summary>
        public string Asset => _asset;

        /// <summary>
        /// Gets the free (available) balance of the asset.
        /// </summary>
        public decimal Free => _free;

        /// <summary>
        /// Gets the locked (frozen/on hold) balance of the asset.
        /// </summary>
        public decimal Locked => _locked;

        /// <summary>
        /// Gets the total balance of the asset.
        /// </summary>
        public decimal Total => _total;

        public BalanceEntry(string asset, decimal free, decimal locked, decimal total)
        {
            _asset = asset;
            _free = free;
            _locked = locked;
            _total = total;
        }
    }
}

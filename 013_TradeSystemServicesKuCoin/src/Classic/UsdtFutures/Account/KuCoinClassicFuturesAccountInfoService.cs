/*
 * Builds the USDT futures account snapshot from two authenticated REST calls, run one after the
 * other: the account overview for the USDT currency, then the open positions from the position
 * REST service. Overview fields fill local totals, the locked amount is summed from three margin
 * fields, and at most one balance row is made, for the account currency. Everything is wrapped in
 * a private immutable IAccountInfo. ValidateCredentials sends the same overview request and counts
 * an object root as valid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.Position;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Account;

// USDT-M Futures аккаунт: GET /api/v1/account-overview?currency=USDT — equity (accountEquity),
// нереализованный PnL (unrealisedPNL), marginBalance, availableBalance;
// + открытые позиции через REST-сервис позиций
public sealed class KuCoinClassicFuturesAccountInfoService : IAccountInfoService
{
    /// <summary>
    /// Both GetAccountInfo and ValidateCredentials send this same path and query, so the credential
    /// check runs exactly the call that the account read depends on.
    /// </summary>
    private const string OverviewPath = "/api/v1/account-overview";
    private static readonly IReadOnlyDictionary<string, string?> UsdtQuery = new Dictionary<string, string?> { ["currency"] = "USDT" };

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly KuCoinClassicFuturesPositionRestService _positions;
    private readonly ILogger<KuCoinClassicFuturesAccountInfoService> _logger;

    public KuCoinClassicFuturesAccountInfoService(
        KuCoinAuthenticatedHttpService http,
        KuCoinClassicFuturesPositionRestService positions,
        ILogger<KuCoinClassicFuturesAccountInfoService> logger)
    {
        _http = http;
        _positions = positions;
        _logger = logger;
    }

    public async Task<IAccountInfo> GetAccountInfo(ExchangeCredentials credentials, bool omitZeroBalances = true, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [KuCoin] [Futures] Запрос аккаунта с позициями");

        // Totals start at zero and the currency at USDT, so a response whose root is not a JSON
        // object still yields an account with zero figures and, when zero balances are omitted, no
        // balance rows.
        var equity = 0m;
        var unrealized = 0m;
        var marginBalance = 0m;
        var available = 0m;
        var locked = 0m;
        string currency = "USDT";

        // The JSON document is disposed as soon as its fields are read, before the position
        // request starts.
        using (var document = await _http.GetAsync(OverviewPath, UsdtQuery, credentials, cancellationToken).ConfigureAwait(false))
        {
            var root = document.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                currency = KuCoinJson.ReadString(root, "currency") ?? currency;
                equity = KuCoinJson.ReadDecimalOrDefault(root, "accountEquity");
                unrealized = KuCoinJson.ReadDecimalOrDefault(root, "unrealisedPNL");
                marginBalance = KuCoinJson.ReadDecimalOrDefault(root, "marginBalance");
                available = KuCoinJson.ReadDecimalOrDefault(root, "availableBalance");
                // Locked funds are the sum of three margin fields; for example positionMargin 10 +
                // orderMargin 5 + frozenFunds 2 gives locked 17.
                locked = KuCoinJson.ReadDecimalOrDefault(root, "positionMargin")
                         + KuCoinJson.ReadDecimalOrDefault(root, "orderMargin")
                         + KuCoinJson.ReadDecimalOrDefault(root, "frozenFunds");
            }
        }

        // Positions are requested only after the overview call has finished; neither call is
        // wrapped in a try, so an exception from either reaches the caller.
        var openPositions = await _positions.GetOpenPositions(credentials, cancellationToken).ConfigureAwait(false);

        var balances = new List<IBalance>();
        // The balance row is kept when zero balances are wanted or marginBalance is non-zero; with
        // the default omitZeroBalances=true and marginBalance 0 the list is empty even if
        // available is non-zero.
        if (!omitZeroBalances || marginBalance != 0m)
        {
            balances.Add(new KuCoinBalance(currency, available, locked, marginBalance));
        }

        return new FuturesAccountInfo(
            balances,
            openPositions.Cast<IPosition>().ToList(),
            marginBalance,
            unrealized,
            available,
            equity);
    }

    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [KuCoin] [Futures] Проверка учётных данных");

        // валидация = авторизованный запрос обзора аккаунта
        using var document = await _http.GetAsync(OverviewPath, UsdtQuery, credentials, cancellationToken).ConfigureAwait(false);
        // Returns false when the root is not an object; exceptions from GetAsync are not caught
        // here.
        return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object;
    }

    /// <summary>
    /// Immutable result handed to callers; CanTrade is fixed at true whatever the response holds.
    /// </summary>
    private sealed class FuturesAccountInfo : IAccountInfo
    {
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; }
        public IReadOnlyList<IPosition> Positions { get; }
        public decimal? TotalWalletBalance { get; }
        public decimal? TotalUnrealizedProfit { get; }
        public decimal? AvailableBalance { get; }
        public decimal? TotalMarginBalance { get; }

        public FuturesAccountInfo(
            IReadOnlyList<IBalance> balances,
            IReadOnlyList<IPosition> positions,
            decimal totalWalletBalance,
            decimal totalUnrealizedProfit,
            decimal availableBalance,
            decimal totalMarginBalance)
        {
            Balances = balances;
            Positions = positions;
            TotalWalletBalance = totalWalletBalance;
            TotalUnrealizedProfit = totalUnrealizedProfit;
            AvailableBalance = availableBalance;
            TotalMarginBalance = totalMarginBalance;
        }
    }
}

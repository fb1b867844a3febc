/*
 * Builds the USDT-M futures account snapshot from two authenticated calls. The accounts endpoint
 * returns one account object with totals and margins, and the position service supplies the open
 * positions. GetAccountInfo turns the missing-futures-wallet API error into an account with zero
 * totals and no balances or positions; every other failure propagates. ValidateCredentials calls
 * the same endpoint and treats that same error as proof that the key works. Results come back in a
 * private immutable record whose CanTrade is fixed to true.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.UsdtFutures.Position;

namespace TradeSystem.Services.GateIo.UsdtFutures.Account;

/// <summary>
/// <see cref="IAccountInfoService"/> для фьючерсов USDT-M. Один запрос
/// <c>GET /api/v4/futures/usdt/accounts</c> отдаёт маржу и все остатки;
/// позиции берутся отдельным <c>GET /positions</c> (см.
/// <see cref="GateIoUsdtFuturesPositionRestService"/>).
/// </summary>
public sealed class GateIoUsdtFuturesAccountInfoService : IAccountInfoService
{
    /// <summary>
    /// Both public methods use this path, with no query parameters and the caller's credentials.
    /// </summary>
    private const string AccountsPath = "/futures/usdt/accounts";

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly GateIoUsdtFuturesPositionRestService _positions;
    private readonly GateIoContractSizeCache _contractSizes;
    private readonly ILogger<GateIoUsdtFuturesAccountInfoService> _logger;

    public GateIoUsdtFuturesAccountInfoService(
        GateIoAuthenticatedHttpService http,
        GateIoUsdtFuturesPositionRestService positions,
        GateIoContractSizeCache contractSizes,
        ILogger<GateIoUsdtFuturesAccountInfoService> logger)
    {
        _http = http;
        _positions = positions;
        _contractSizes = contractSizes;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [GateIo] [Futures] Запрос аккаунта с позициями");

        // Declared outside the try so that the wallet-missing filter guards only the HTTP call;
        // the positions request and the JSON reading below are outside that filter.
        JsonDocument document;
        try
        {
            document = await _http.GetAsync(AccountsPath, null, credentials, cancellationToken);
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // Ключ верный, у пользователя просто нет фьючерсного кошелька.
            _logger.LogInformation("[Service] [GateIo] [Futures] Фьючерсный кошелёк не создан ({Label}) — пустой аккаунт", ex.ErrorCode);
            // An absent futures wallet gives a usable empty account instead of an exception, so
            // callers always get a result for a valid key.
            return new GateIoFuturesAccountInfo(
                Array.Empty<IBalance>(),
                Array.Empty<IPosition>(),
                totalWalletBalance: 0m,
                totalUnrealizedProfit: 0m,
                availableBalance: 0m,
                totalMarginBalance: 0m);
        }

        // The using block disposes the document on every exit, including when the positions
        // request throws.
        using (document)
        {
            var acc = document.RootElement;
            // Позиции — отдельным запросом: `/accounts` эти данные не отдаёт. Сбой `/positions`
            // здесь не перехватывается.
            var positions = await _positions.GetOpenPositions(credentials, cancellationToken);

            var balances = new List<IBalance>();
            var totalWalletBalance = 0m;
            var unrealisedPnl = 0m;
            var availableBalance = 0m;
            var totalMarginBalance = 0m;
            // If the root is not an object, all totals stay 0 and no balance row is added, but the
            // fetched positions are still returned.
            if (acc.ValueKind == JsonValueKind.Object)
            {
                // Falls back to USDT when ReadString yields null for the currency field.
                var currency = GateIoJson.ReadString(acc, "currency") ?? "USDT";
                var total = GateIoJson.ReadDecimalOrDefault(acc, "total");
                var available = GateIoJson.ReadDecimalOrDefault(acc, "available");
                unrealisedPnl = GateIoJson.ReadDecimalOrDefault(acc, "unrealised_pnl");
                var positionMargin = GateIoJson.ReadDecimalOrDefault(acc, "position_margin");
                var orderMargin = GateIoJson.ReadDecimalOrDefault(acc, "order_margin");
                totalWalletBalance = total;
                availableBalance = available;
                // Margin balance is wallet plus unrealised PnL, for example total 1000 and
                // unrealised_pnl -25 give 975.
                totalMarginBalance = totalWalletBalance + unrealisedPnl;
                // With omitZeroBalances on, a zero total drops only the balance row; the
                // account-level totals still carry the values read above.
                if (!omitZeroBalances || total != 0m)
                {
                    // The locked amount is position margin plus order margin, for example 120 + 30
                    // = 150.
                    balances.Add(new GateIoBalance(currency, available, positionMargin + orderMargin, total));
                }
            }

            // ToList gives the record its own list, typed as the position interface.
            var derivativePositions = positions.Cast<IPosition>().ToList();
            return new GateIoFuturesAccountInfo(
                balances,
                derivativePositions,
                totalWalletBalance,
                unrealisedPnl,
                availableBalance,
                totalMarginBalance);
        }
    }

    /// <summary>
    /// Проверка ключа запросом <c>GET /futures/usdt/accounts</c>. Ошибка отсутствия фьючерсного кошелька
    /// (<see cref="GateIoApiException.IsFuturesAccountMissing"/>) означает, что ключ подошёл, а кошелька нет.
    /// </summary>
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [GateIo] [Futures] Проверка учётных данных");

        try
        {
            using var document = await _http.GetAsync(AccountsPath, null, credentials, cancellationToken);
            // A non-object root reports the key as invalid without throwing; API errors other than
            // the missing wallet propagate to the caller.
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            // Клиент не открывал фьючерсы — ключ при этом полностью рабочий.
            _logger.LogInformation("[Service] [GateIo] [Futures] Ключ валиден, фьючерсный кошелёк не создан ({Label})", ex.ErrorCode);
            return true;
        }
    }

    /// <summary>
    /// Stores the values as given. The decimal totals are widened to nullable to fit the interface,
    /// and none of them is null here.
    /// </summary>
    private sealed class GateIoFuturesAccountInfo : IAccountInfo
    {
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; }
        public IReadOnlyList<IPosition> Positions { get; }
        public decimal? TotalWalletBalance { get; }
        public decimal? TotalUnrealizedProfit { get; }
        public decimal? AvailableBalance { get; }
        public decimal? TotalMarginBalance { get; }

        public GateIoFuturesAccountInfo(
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

/*
 * Fetches the futures account through AsterAuthenticatedHttpService with the given credentials and
 * turns the returned JSON into an AsterFuturesAccountInfo. GetAccountInfo calls the HTTP service,
 * hands the root element to Parse and logs the resulting counts. Parse builds balances, optionally
 * skipping zero-wallet assets, keeps only positions with a non-zero amount and delegates each to
 * ParsePosition. ValidateCredentials reuses GetAccountInfo and turns any failure except
 * cancellation into false. Parse and ParsePosition are static and work on a JsonElement alone, so
 * they need no HTTP call.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.UsdtFutures.Account;

/// <summary>
/// <see cref="IAccountInfoService"/> для Aster USDT‑фьючерсов: информация об аккаунте
/// (<c>/fapi/v3/account</c>), балансы и позиции.
/// </summary>
public sealed class AsterFuturesAccountInfoService : IAccountInfoService
{
    private const string Path = "/fapi/v3/account";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ILogger<AsterFuturesAccountInfoService> _logger;

    public AsterFuturesAccountInfoService(AsterAuthenticatedHttpService http, ILogger<AsterFuturesAccountInfoService> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [Aster] [Futures] Запрос информации об аккаунте");

        // The document is disposed when the method ends; Parse first copies every value into
        // decimals, strings and new objects, so the returned info holds no reference into it.
        using var doc = await _http.GetAsync(Path, parameters: null, credentials, cancellationToken).ConfigureAwait(false);
        var info = Parse(doc.RootElement, omitZeroBalances);

        _logger.LogInformation(
            "[Service] [Aster] [Futures] Аккаунт получен: CanTrade={CanTrade}, Wallet={Wallet}, Available={Available}, Балансов={Balances}, Позиций={Positions}",
            info.CanTrade, info.TotalWalletBalance, info.AvailableBalance, info.Balances.Count, info.Positions.Count);
        return info;
    }

    /// <inheritdoc />
    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            // The account data is discarded; only whether the request and parse succeed matters.
            await GetAccountInfo(credentials, omitZeroBalances: true, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (AsterApiException ex)
        {
            _logger.LogWarning("[Service] [Aster] [Futures] Учётные данные невалидны: code={Code} {Message}", ex.Code, ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "[Service] [Aster] [Futures] Ошибка при проверке учётных данных");
            return false;
        }
    }

    internal static AsterFuturesAccountInfo Parse(JsonElement root, bool omitZeroBalances)
    {
        var balances = new List<IBalance>();
        // A missing or non-array assets value gives an empty balance list.
        if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in assets.EnumerateArray())
            {
                var wallet = AsterJson.ReadDecimal(a, "walletBalance");
                var available = AsterJson.ReadDecimal(a, "availableBalance");
                // The filter looks only at walletBalance: an asset with wallet 0 is dropped even
                // if its other fields are non-zero, and with omitZeroBalances false every asset is
                // kept.
                if (omitZeroBalances && wallet == 0m)
                    continue;
                balances.Add(new AsterFuturesBalance(
                    AsterJson.ReadString(a, "asset") ?? string.Empty,
                    wallet,
                    unrealizedProfit: AsterJson.ReadDecimal(a, "unrealizedProfit"),
                    marginBalance: AsterJson.ReadDecimal(a, "marginBalance"),
                    availableBalance: available,
                    crossWalletBalance: AsterJson.ReadDecimal(a, "crossWalletBalance"),
                    maxWithdrawAmount: AsterJson.ReadDecimal(a, "maxWithdrawAmount")));
            }
        }

        var positions = new List<IPosition>();
        if (root.TryGetProperty("positions", out var positionsElement) && positionsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in positionsElement.EnumerateArray())
            {
                // Short positions have a negative amount and are kept: -0.5 passes, while 0 is
                // skipped.
                if (AsterJson.ReadDecimal(p, "positionAmt") == 0m)
                    continue; // только открытые позиции

                positions.Add(ParsePosition(p));
            }
        }

        // Totals come from the root object rather than being summed from the filtered lists, so
        // they still cover skipped assets.
        return new AsterFuturesAccountInfo(
            canTrade: AsterJson.ReadBool(root, "canTrade", true),
            canDeposit: AsterJson.ReadBool(root, "canDeposit", true),
            canWithdraw: AsterJson.ReadBool(root, "canWithdraw", true),
            feeTier: (int)AsterJson.ReadInt64(root, "feeTier"),
            totalWalletBalance: AsterJson.ReadDecimal(root, "totalWalletBalance"),
            totalUnrealizedProfit: AsterJson.ReadDecimal(root, "totalUnrealizedProfit"),
            totalMarginBalance: AsterJson.ReadDecimal(root, "totalMarginBalance"),
            availableBalance: AsterJson.ReadDecimal(root, "availableBalance"),
            totalInitialMargin: AsterJson.ReadDecimal(root, "totalInitialMargin"),
            totalMaintMargin: AsterJson.ReadDecimal(root, "totalMaintMargin"),
            updateTime: AsterJson.ReadInt64(root, "updateTime"),
            balances: balances,
            positions: positions);
    }

    internal static AsterFuturesPosition ParsePosition(JsonElement p)
    {
        // The boolean isolated key wins when present; otherwise marginType is compared ignoring
        // case, so "ISOLATED" gives true and "cross" or a missing value gives false.
        var isolated = p.TryGetProperty("isolated", out var iso)
            ? AsterJson.ReadBool(p, "isolated", false)
            : string.Equals(AsterJson.ReadString(p, "marginType"), "isolated", StringComparison.OrdinalIgnoreCase);

        // If unrealizedProfit reads as 0, the unRealizedProfit spelling is read instead, so either
        // key name can fill the value.
        var unrealized = AsterJson.ReadDecimal(p, "unrealizedProfit");
        if (unrealized == 0m)
            unrealized = AsterJson.ReadDecimal(p, "unRealizedProfit");

        // Leverage is read as a decimal and cast to int, dropping any fraction, and a missing
        // positionSide becomes "BOTH".
        return new AsterFuturesPosition(
            AsterJson.ReadString(p, "symbol") ?? string.Empty,
            AsterJson.ReadDecimal(p, "entryPrice"),
            AsterJson.ReadDecimal(p, "positionAmt"),
            unrealized,
            (int)AsterJson.ReadDecimal(p, "leverage"),
            AsterJson.ReadString(p, "positionSide") ?? "BOTH",
            isolated,
            AsterJson.ReadDecimal(p, "markPrice"),
            AsterJson.ReadDecimal(p, "liquidationPrice"),
            AsterJson.ReadDecimal(p, "isolatedMargin"),
            AsterJson.ReadInt64(p, "updateTime"));
    }
}

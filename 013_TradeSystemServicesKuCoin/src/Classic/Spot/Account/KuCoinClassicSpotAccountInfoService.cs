/*
 * Reads the spot trade-account balances with an authenticated GET on the accounts endpoint,
 * filtered by the query type=trade, and turns each element of the returned JSON array into a
 * balance. The balances are wrapped in an account-info object that reports trading as allowed
 * whatever the response says. Credential validation sends the same request and only checks the
 * shape of the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.UserData;

namespace TradeSystem.Services.KuCoin.Classic.Spot.Account;

/// <summary>
/// Сервис аккаунта KuCoin spot — <c>GET /api/v1/accounts?type=trade</c>
/// (торговый баланс).
/// </summary>
public sealed class KuCoinClassicSpotAccountInfoService : IAccountInfoService
{
    private const string AccountsPath = "/api/v1/accounts";
    /// <summary>
    /// The query dictionary is static and shared by both requests, and the code only reads it.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> TradeQuery = new
        System.Collections.Generic.Dictionary<string, string> { ["type"] = "trade" };

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly ILogger<KuCoinClassicSpotAccountInfoService> _logger;

    public KuCoinClassicSpotAccountInfoService(
        KuCoinAuthenticatedHttpService http,
        ILogger<KuCoinClassicSpotAccountInfoService> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [KuCoin] [Spot] Запрос торгового счёта");

        var balances = new List<IBalance>();
        using var doc = await _http.GetAsync(AccountsPath, TradeQuery, credentials, cancellationToken).ConfigureAwait(false);

        // A root that is not an array, such as an object, gives an empty balance list rather than
        // an error.
        if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var asset = KuCoinJson.ReadString(item, "currency");
                // Entries without a currency cannot be keyed to an asset, so they are skipped.
                if (string.IsNullOrEmpty(asset)) continue;

                var available = KuCoinJson.ReadDecimalOrDefault(item, "available");
                var locked = KuCoinJson.ReadDecimalOrDefault(item, "holds");
                // The reported "balance" field is used when it can be read; otherwise the total is
                // rebuilt from its parts, e.g. available 1.5 and holds 0.5 give 2.0.
                var total = KuCoinJson.ReadDecimal(item, "balance", out var balanceValue) ? balanceValue : available + locked;

                // The filter tests the total, so an asset with nothing available but a non-zero
                // hold is still kept.
                if (omitZeroBalances && total == 0) continue;
                balances.Add(new KuCoinBalance(asset, available, locked, total));
            }
        }

        return new SpotAccountInfo(balances);
    }

    /// <summary>Учётные данные валидны, если аккаунты запрашиваются без ошибки подписи.</summary>
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [KuCoin] [Spot] Проверка учётных данных");

        using var doc = await _http.GetAsync(AccountsPath, TradeQuery, credentials, cancellationToken).ConfigureAwait(false);
        // A non-array reply gives false. An exception from GetAsync is not caught here, so it
        // reaches the caller.
        return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array;
    }

    private sealed class SpotAccountInfo : IAccountInfo
    {
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; }

        public SpotAccountInfo(IReadOnlyList<IBalance> balances)
        {
            Balances = balances;
        }
    }
}

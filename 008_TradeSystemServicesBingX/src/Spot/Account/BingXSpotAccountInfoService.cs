/*
 * Reads BingX spot balances through the signed GET inherited from BingXAuthenticatedHttpService
 * and maps them to the shared account abstractions. GetAccountInfo and ValidateCredentials send
 * the same request to one balance endpoint. The first maps the returned balances, and the second
 * only checks the response code. Mapping parses the string amounts in invariant culture, computes
 * a total per asset, optionally drops zero totals, and wraps the list in private read-only
 * IBalance and IAccountInfo implementations.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Spot.Dto;

namespace TradeSystem.Services.BingX.Spot.Account;

/// <summary>
/// Сервис для получения информации об аккаунте BingX (Spot API)
/// https://bingx-api.github.io/docs-v3/#/en/Spot
/// </summary>
public sealed class BingXSpotAccountInfoService
    : BingXAuthenticatedHttpService, IAccountInfoService
{
    /// <summary>
    /// Both public methods use this endpoint, so a credential check costs the same request as a
    /// full balance read.
    /// </summary>
    private const string BalanceEndpoint = "/openApi/spot/v1/account/balance";

    protected override string MarketTypeLabel => "Spot";

    public BingXSpotAccountInfoService(
        HttpClient httpClient,
        ILogger<BingXSpotAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[Service] [BingX] [Spot] Запрос информации об аккаунте");

        // No query parameters are sent. When the response has no data, Data?.Balances is null and
        // the mapping returns an account with an empty balance list.
        var result = await GetSigned<BingXSpotBalancesData>(BalanceEndpoint, null, credentials, cancellationToken);

        return MapToAccountInfo(result.Data?.Balances, omitZeroBalances);
    }

    public async Task<bool> ValidateCredentials(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[Service] [BingX] [Spot] Проверка валидности учётных данных");

        var result = await GetSigned<BingXSpotBalancesData>(
            BalanceEndpoint, null, credentials, cancellationToken);

        // Пустой balances[] — валидные creds; ошибка/неизвестное состояние — невалидные.
        return result.Code == 0;
    }

    /// <summary>
    /// Builds the result in a single pass. Null input gives an empty list, entries without an asset
    /// name are skipped, and the remaining entries keep the order the exchange returned.
    /// </summary>
    private static IAccountInfo MapToAccountInfo(List<BingXSpotBalanceDto> assets, bool omitZeroBalances)
    {
        var balances = new List<IBalance>();

        if (assets != null)
        {
            foreach (var asset in assets)
            {
                if (string.IsNullOrEmpty(asset.Asset))
                    continue;

                // An unparsable amount counts as zero, so a malformed field lowers the total
                // instead of failing the call. For example, free "1.5" and locked "0.25" give a
                // total of 1.75.
                var free = Parse(asset.Free);
                var locked = Parse(asset.Locked);
                var total = free + locked;

                // With omitZeroBalances set, free "0" and locked "0" give a total of 0 and the
                // asset is left out. With it cleared, every named asset is kept.
                if (omitZeroBalances && total == 0)
                    continue;

                balances.Add(new BingXSpotBalance(asset.Asset, free, locked, total));
            }
        }

        return new BingXSpotAccountInfo(balances);
    }

    /// <summary>Баланс Spot: строки трактуем в invariant-культуре; невалидная строка — ноль.</summary>
    private static decimal Parse(string value) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;

    // Внутренние классы для реализации интерфейсов
    private sealed class BingXSpotBalance : IBalance
    {
        public string Asset { get; }
        public decimal Free { get; }
        public decimal Locked { get; }
        public decimal Total { get; }

        public BingXSpotBalance(string asset, decimal free, decimal locked, decimal total)
        {
            Asset = asset;
            Free = free;
            Locked = locked;
            Total = total;
        }
    }

    private sealed class BingXSpotAccountInfo : IAccountInfo
    {
        public bool CanTrade => true; // Spot всегда можно торговать если есть средства
        public IReadOnlyList<IBalance> Balances { get; }

        public BingXSpotAccountInfo(IReadOnlyList<IBalance> balances)
        {
            // Stores the given list by reference. MapToAccountInfo creates a new list on each
            // call, so results never share a list.
            Balances = balances;
        }
    }
}

/*
 * Fetches the spot balances of one Gate.io account with a single authenticated GET and turns each
 * currency entry of the returned JSON array into a balance with available, locked and their sum.
 * ValidateCredentials sends the same request and only checks that the answer is an array. Neither
 * method keeps state between calls.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.UserData;

namespace TradeSystem.Services.GateIo.Spot.Account;

/// <summary>
/// <see cref="IAccountInfoService"/> для спота: <c>GET /api/v4/spot/accounts</c> отдаёт по каждой
/// валюте <c>available</c> и <c>locked</c>; позиций у спота нет.
/// </summary>
public sealed class GateIoSpotAccountInfoService : IAccountInfoService
{
    private const string AccountsPath = "/spot/accounts";

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ILogger<GateIoSpotAccountInfoService> _logger;

    public GateIoSpotAccountInfoService(
        GateIoAuthenticatedHttpService http,
        ILogger<GateIoSpotAccountInfoService> logger)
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
        _logger.LogInformation("[Service] [GateIo] [Spot] Запрос балансов");

        using var document = await _http.GetAsync(AccountsPath, null, credentials, cancellationToken);
        var balances = new List<IBalance>();
        // A root that is not an array yields an account with no balances rather than an error.
        if (document.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var currency = GateIoJson.ReadString(item, "currency");
                // Entries without a currency name are skipped, since a balance cannot be keyed
                // without one.
                if (string.IsNullOrEmpty(currency)) continue;
                var available = GateIoJson.ReadDecimalOrDefault(item, "available");
                var locked = GateIoJson.ReadDecimalOrDefault(item, "locked");
                // Example: available 1.5 and locked 0.5 give total 2.0. Only a zero total is
                // dropped, so a currency with 0 available but 3 locked is still kept when zero
                // balances are omitted.
                var total = available + locked;
                if (omitZeroBalances && total == 0m) continue;
                balances.Add(new GateIoBalance(currency, available, locked, total));
            }
        }

        return new GateIoSpotAccountInfo(balances);
    }

    /// <summary>Проверка ключа запросом <c>GET /spot/accounts</c>: успешный ответ-массив — ключ рабочий.</summary>
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [GateIo] [Spot] Проверка учётных данных");
        using var document = await _http.GetAsync(AccountsPath, null, credentials, cancellationToken);
        // Validity rests only on the shape of the answer; the array's content is not inspected.
        return document.RootElement.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Spot result whose CanTrade is always true and whose balance list is exposed exactly as built
    /// by GetAccountInfo.
    /// </summary>
    private sealed class GateIoSpotAccountInfo(IReadOnlyList<IBalance> balances) : IAccountInfo
    {
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
    }
}

/*
 * Fetches the Aster spot account with an authenticated GET and turns the JSON reply into an
 * account snapshot with per-asset balances. GetAccountInfo sends the request and does the parsing.
 * ValidateCredentials calls it and turns an API failure or any other failure into false, while a
 * cancellation still reaches the caller. AsterSpotBalance is the immutable per-asset value that
 * the parser builds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.Spot.Account;

/// <summary>
/// Сервис информации о Spot-аккаунте Aster. <c>GET /api/v3/account</c> возвращает спотовые
/// балансы (free/locked по активам).
/// </summary>
public sealed class AsterSpotAccountInfoService : IAccountInfoService
{
    private const string Path = "/api/v3/account";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ILogger<AsterSpotAccountInfoService> _logger;

    public AsterSpotAccountInfoService(
        AsterAuthenticatedHttpService http,
        ILogger<AsterSpotAccountInfoService> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Service] [Aster] [Spot] Запрос информации об аккаунте");

        // The document is disposed when the method returns, so every value is copied into
        // decimals, strings and the result object first, and no JsonElement outlives it.
        using var doc = await _http.GetAsync(Path, null, credentials, cancellationToken)
            .ConfigureAwait(false);
        var root = doc.RootElement;

        var balances = new List<IBalance>();
        // If the balances property is missing or is not an array, the result has an empty balance
        // list and no error is raised.
        if (root.TryGetProperty("balances", out var bArr) && bArr.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in bArr.EnumerateArray())
            {
                var free = AsterJson.ReadDecimal(item, "free");
                var locked = AsterJson.ReadDecimal(item, "locked");
                // With omitZeroBalances set, an entry is dropped only when both parts are zero.
                // Free 0 with locked 0.5 is kept; free 0 with locked 0 is skipped.
                if (omitZeroBalances && free == 0m && locked == 0m)
                {
                    continue;
                }
                // A missing asset name becomes an empty string, so Asset is never null for
                // balances built here.
                balances.Add(new AsterSpotBalance(AsterJson.ReadString(item, "asset") ?? string.Empty, free, locked));
            }
        }

        var result = new AsterSpotAccountInfo(
            AsterJson.ReadBool(root, "canTrade", true),
            AsterJson.ReadBool(root, "canDeposit", true),
            AsterJson.ReadBool(root, "canWithdraw", true),
            AsterJson.ReadInt64(root, "updateTime"),
            balances);

        _logger.LogInformation(
            "[Service] [Aster] [Spot] Аккаунт получен: CanTrade={CanTrade}, Балансов={Count}",
            result.CanTrade, balances.Count);

        return result;
    }

    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A successful account read is the whole check, and the snapshot is thrown away. Zero
            // balances are omitted because the balances are not used.
            _ = await GetAccountInfo(credentials, true, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (AsterApiException ex)
        {
            // Any AsterApiException is treated as rejected credentials and logged as a warning
            // with the exchange's error code.
            _logger.LogWarning(
                "[Service] [Aster] [Spot] Учётные данные невалидны: code={Code} {Message}",
                ex.Code, ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures also give false but are logged as errors. The filter lets
            // OperationCanceledException propagate, so a cancelled check is not reported as
            // invalid credentials.
            _logger.LogError(ex, "[Service] [Aster] [Spot] Ошибка при проверке учётных данных");
            return false;
        }
    }
}

/// <summary>Снимок спотового баланса по активу Aster (<c>IBalance</c>).</summary>
public sealed class AsterSpotBalance : IBalance
{
    public string Asset { get; }
    public decimal Free { get; }
    public decimal Locked { get; }
    /// <summary>
    /// Computed on every read; for example, free 1.5 and locked 0.5 give a Total of 2.
    /// </summary>
    public decimal Total => Free + Locked;

    public AsterSpotBalance(string asset, decimal free, decimal locked)
    {
        Asset = asset;
        Free = free;
        Locked = locked;
    }
}

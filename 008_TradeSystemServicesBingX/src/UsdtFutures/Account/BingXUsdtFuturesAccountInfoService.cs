/*
 * Builds one USDⓈ-M futures account snapshot from two signed GET requests, one for balances and
 * one for positions, which run concurrently. GetAccountInfo starts both requests, awaits them
 * together and passes only their Data lists to MapToAccountInfo. The mapping sums four totals over
 * every balance entry that has an asset, turns non-zero position amounts into signed positions,
 * and reads each numeric string through Parse. Parse turns a missing or unparseable value into 0.
 * ValidateCredentials calls only the balance endpoint and judges by the response code.
 */
using System.Globalization;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;
using TradeSystem.Services.BingX.UsdtFutures.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Account;

/// <summary>
/// Сервис информации об аккаунте BingX USDⓈ-M фьючерсы.
///
/// Endpoint'ы:
/// - GET /openApi/swap/v3/user/balance
/// - GET /openApi/swap/v2/user/positions
///
/// Оба endpoint'а параллельно вызываются — данные объединяются в единую
/// информацию об аккаунте: балансы разворачиваются по `assets[]`, акции
/// позиций — только активные (`positionAmt != 0`). Нулевые балансы
/// фильтруются при `omitZeroBalances = true`.
/// </summary>
public sealed class BingXUsdtFuturesAccountInfoService
    : BingXAuthenticatedHttpService, IAccountInfoService
{
    /// <summary>
    /// These are relative paths, and both are called with null parameters.
    /// </summary>
    private const string BalanceEndpoint = "/openApi/swap/v3/user/balance";
    private const string PositionsEndpoint = "/openApi/swap/v2/user/positions";

    public BingXUsdtFuturesAccountInfoService(
        HttpClient httpClient,
        ILogger<BingXUsdtFuturesAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    protected override string MarketTypeLabel => "Swap";

    /// <inheritdoc />
    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(
            "[Service] [BingX] [Swap] Запрос информации об аккаунте с позициями");

        // Both requests start before any await, so they run concurrently rather than one after the
        // other.
        var balanceTask = GetSigned<List<BingXUsdtFuturesBalanceDto>>(
            BalanceEndpoint, null, credentials, cancellationToken);
        var positionTask = GetSigned<List<BingXUsdtFuturesPositionDto>>(
            PositionsEndpoint, null, credentials, cancellationToken);

        // If either request throws, the exception comes out here and no partial account info is
        // returned.
        await Task.WhenAll(balanceTask, positionTask);

        // Result does not block here, because WhenAll has already completed both tasks.
        var balanceResponse = balanceTask.Result;
        var positionResponse = positionTask.Result;

        // The response codes are not checked. A null Data gives empty lists and zero totals.
        return MapToAccountInfo(
            balanceResponse.Data,
            positionResponse.Data,
            omitZeroBalances);
    }

    /// <inheritdoc />
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(
            "[Service] [BingX] [Swap] Проверка валидности учётных данных");

        var response = await GetSigned<List<BingXUsdtFuturesBalanceDto>>(
            BalanceEndpoint, null, credentials, cancellationToken);
        // Any non-zero code gives false.
        return response.Code == 0;
    }

    // --- Маппинг DTO -> доменная модель ---

    /// <summary>
    /// Маппит ответы двух endpoint'ов в единый IAccountInfo.
    /// Phases: (1) развернуть active assets `balance[]` ->
    /// фильтр по `omitZeroBalances`, (2) aggregations для
    /// TotalWalletBalance / TotalUnrealizedProfit, (3) ненулевые
    /// позиции (`positionAmt != 0`).
    /// </summary>
    private static IAccountInfo MapToAccountInfo(
        List<BingXUsdtFuturesBalanceDto>? balanceData,
        List<BingXUsdtFuturesPositionDto>? positionData,
        bool omitZeroBalances)
    {
        List<IBalance> balances = [];
        decimal totalWallet = 0m, totalAvailable = 0m, totalUnrealized = 0m, totalEquity = 0m;

        if (balanceData is not null)
        {
            foreach (var b in balanceData)
            {
                // Entries with a null or empty Asset are skipped entirely and add nothing to the
                // totals.
                if (string.IsNullOrEmpty(b.Asset)) continue;

                decimal free = Parse(b.AvailableMargin);
                // Locked is used margin plus frozen margin. For example, "5" and "1.5" give 6.5,
                // and a missing field counts as 0.
                decimal locked = Parse(b.UsedMargin) + Parse(b.FreezedMargin);
                // An entry's Total is its Equity, while the wallet total below sums Balance
                // instead.
                decimal total = Parse(b.Equity);
                decimal unrealized = Parse(b.UnrealizedProfit);

                // The totals are accumulated before the zero filter. An omitted entry therefore
                // still adds its Balance, available margin and unrealized profit to the sums.
                totalWallet += Parse(b.Balance);
                totalAvailable += free;
                totalUnrealized += unrealized;
                totalEquity += total;

                // Only equity decides the filter. An entry with zero equity is dropped even if its
                // available margin is non-zero.
                if (omitZeroBalances && total == 0m) continue;

                balances.Add(new BingXFuturesBalance(b.Asset, free, locked, total));
            }
        }

        List<IPosition> positions = [];
        if (positionData is not null)
        {
            foreach (var p in positionData)
            {
                var amt = Parse(p.PositionAmt);
                // A zero or unparseable amount is skipped, so every returned position has
                // HasPosition true.
                if (amt == 0m) continue;

                // Only "SHORT", compared case-insensitively, counts as short. Null or any other
                // value, such as "BOTH", becomes LONG.
                var side = string.Equals(p.PositionSide, "SHORT",
                    StringComparison.OrdinalIgnoreCase)
                    ? "SHORT"
                    : "LONG";
                // A short amount is forced negative, so "3" and "-3" both give -3. A long amount
                // keeps its parsed sign.
                var signedAmt = side == "SHORT" ? -Math.Abs(amt) : amt;

                positions.Add(new BingXFuturesPosition(
                    symbol: p.Symbol ?? string.Empty,
                    entryPrice: Parse(p.AvgPrice),
                    positionAmt: signedAmt,
                    unrealizedProfit: Parse(p.UnrealizedProfit),
                    leverage: p.Leverage,
                    positionSide: side,
                    isolated: p.Isolated));
            }
        }

        // The constructor order maps wallet, unrealized, available and equity to
        // TotalWalletBalance, TotalUnrealizedProfit, AvailableBalance and TotalMarginBalance.
        return new BingXFuturesAccountInfo(
            balances, positions,
            totalWallet, totalUnrealized, totalAvailable, totalEquity);
    }

    /// <summary>Парсит decimal со строкового или нулевым fallback.</summary>
    private static decimal Parse(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var r)
            ? r
            : 0m;

    // --- Внутренние реализации доменных интерфейсов ---

    private sealed class BingXFuturesBalance(
        string asset, decimal free, decimal locked, decimal total)
        : IBalance
    {
        public string Asset { get; } = asset;
        public decimal Free { get; } = free;
        public decimal Locked { get; } = locked;
        public decimal Total { get; } = total;
    }

    private sealed class BingXFuturesPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit,
        int leverage,
        string positionSide,
        bool isolated)
        : IMarginPosition
    {
        public string Symbol { get; } = symbol;
        public decimal EntryPrice { get; } = entryPrice;
        public decimal PositionAmt { get; } = positionAmt;
        public decimal UnrealizedProfit { get; } = unrealizedProfit;
        public bool HasPosition => PositionAmt != 0;
        public int Leverage { get; } = leverage;
        public string PositionSide { get; } = positionSide;
        public bool Isolated { get; } = isolated;
    }

    private sealed class BingXFuturesAccountInfo(
        IReadOnlyList<IBalance> balances,
        IReadOnlyList<IPosition> positions,
        decimal totalWalletBalance,
        decimal totalUnrealizedProfit,
        decimal availableBalance,
        decimal totalMarginBalance)
        : IAccountInfo
    {
        /// <summary>
        /// Always true; it is not derived from either response.
        /// </summary>
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
        public IReadOnlyList<IPosition> Positions { get; } = positions;
        /// <summary>
        /// The totals are never null here, because they start at 0 even when the balance data is
        /// null.
        /// </summary>
        public decimal? TotalWalletBalance { get; } = totalWalletBalance;
        public decimal? TotalUnrealizedProfit { get; } = totalUnrealizedProfit;
        public decimal? AvailableBalance { get; } = availableBalance;
        public decimal? TotalMarginBalance { get; } = totalMarginBalance;
    }
}

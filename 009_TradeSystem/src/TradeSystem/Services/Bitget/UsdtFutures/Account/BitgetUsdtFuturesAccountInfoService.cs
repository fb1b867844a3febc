/*
 * Builds a USDT-margined futures account snapshot from two signed GET calls, one for per-coin
 * account rows and one for all positions, both scoped with productType=USDT-FUTURES.
 * GetAccountInfo starts both requests at once, waits for both, and hands their Data lists to
 * ConvertToAccountInfo. That method turns each account row into a balance entry and each nonzero
 * position into a margin position with a signed size. ValidateCredentials calls the account
 * endpoint alone and checks only the response code. Numeric fields arrive as strings and go
 * through ParseDecimal, which turns anything missing or unparseable into zero.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Account;

/// <summary>
/// Bitget USDT-M 선물 시장의 IAccountInfoService 구현.
/// GET /api/v2/mix/account/accounts (productType=USDT-FUTURES) +
/// GET /api/v2/mix/position/all-position (productType=USDT-FUTURES) 조회.
/// </summary>
public sealed class BitgetUsdtFuturesAccountInfoService : BitgetAuthenticatedHttpService, IAccountInfoService
{
    protected override string MarketTypeLabel => "USDT-FUTURES";

    public BitgetUsdtFuturesAccountInfoService(
        HttpClient httpClient,
        ILogger<BitgetUsdtFuturesAccountInfoService> logger,
        IServerTimeSynchronizer timeSynchronizer) : base(httpClient, logger, timeSynchronizer)
    {
    }

    public async Task<IAccountInfo> GetAccountInfo(
        ExchangeCredentials credentials,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[Bitget USDT-FUTURES AccountInfoService] GetAccountInfo 호출");

        // Both signed requests are created before any await, so they run concurrently instead of
        // one after the other.
        var accountTask = GetSigned<List<BitgetUsdtFuturesAccountDto>>(
            "/api/v2/mix/account/accounts",
            "productType=USDT-FUTURES",
            credentials,
            cancellationToken);

        var positionTask = GetSigned<List<BitgetUsdtFuturesPositionDto>>(
            "/api/v2/mix/position/all-position",
            "productType=USDT-FUTURES",
            credentials,
            cancellationToken);

        // If either request faults, WhenAll rethrows and no partial result is built; once it
        // returns, reading Result does not block.
        await Task.WhenAll(accountTask, positionTask);

        // Data may be null on either response; ConvertToAccountInfo treats a null list as empty.
        return ConvertToAccountInfo(accountTask.Result.Data, positionTask.Result.Data, omitZeroBalances);
    }

    /// <summary>
    /// 계정 서명 엔드포인트 GET /api/v2/mix/account/accounts 를 호출해
    /// 응답 코드가 성공이면 자격 증명이 유효한 것으로 본다.
    /// </summary>
    public async Task<bool> ValidateCredentials(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[Bitget USDT-FUTURES AccountInfoService] ValidateCredentials 호출");

        var response = await GetSigned<List<BitgetUsdtFuturesAccountDto>>(
            "/api/v2/mix/account/accounts",
            "productType=USDT-FUTURES",
            credentials,
            cancellationToken);

        // Ordinal comparison against the success code; any other code yields false.
        return string.Equals(response.Code, BitgetApiErrorCodes.Success, StringComparison.Ordinal);
    }

    #region 헬퍼 — Bitget DTO → 도메인 모델 변환

    private static IAccountInfo ConvertToAccountInfo(
        List<BitgetUsdtFuturesAccountDto>? accountData,
        List<BitgetUsdtFuturesPositionDto>? positionData,
        bool omitZeroBalances)
    {
        // Running totals across all margin coins; they are summed before the zero-balance filter,
        // so omitted rows still count toward them.
        var balances = new List<IBalance>();
        decimal totalEquity = 0m;
        decimal totalAvailable = 0m;
        decimal totalUnrealizedPl = 0m;

        if (accountData is not null)
        {
            foreach (var account in accountData)
            {
                // Rows without a margin coin are skipped entirely and add nothing to the totals.
                if (string.IsNullOrEmpty(account.MarginCoin))
                {
                    continue;
                }

                var available = ParseDecimal(account.Available);
                var locked = ParseDecimal(account.Locked);
                var equity = ParseDecimal(account.Equity);
                var unrealizedPl = ParseDecimal(account.UnrealizedPL);

                // Equity includes unrealized PL, so it is subtracted to get a wallet balance; e.g.
                // equity 1050 with unrealized 50 adds 1000 here, and TotalMarginBalance later adds
                // the 50 back to give 1050.
                totalEquity += equity - unrealizedPl;
                totalAvailable += available;
                totalUnrealizedPl += unrealizedPl;

                // Only equity decides whether a coin is omitted; a coin with zero equity is
                // dropped even if its available or locked amount is nonzero.
                if (omitZeroBalances && equity == 0m)
                {
                    continue;
                }

                // Equity is passed as Total, so here Total is not Free plus Locked, unlike
                // SimpleBalance.
                balances.Add(new BalanceEntry(account.MarginCoin, available, locked, equity));
            }
        }

        var positions = new List<IPosition>();
        if (positionData is not null)
        {
            foreach (var p in positionData)
            {
                // A position whose size is zero or unparseable is treated as closed and left out.
                var total = ParseDecimal(p.Total);
                if (total == 0m)
                {
                    continue;
                }

                var unrealizedPl = ParseDecimal(p.UnrealizedPL);
                // holdSide is matched after lowercasing; a null or unrecognized value falls back
                // to Buy.
                var positionSide = p.HoldSide?.ToLowerInvariant() switch
                {
                    BitgetUsdtFuturesSides.Long => BitgetConstants.OrderSide.Buy,
                    BitgetUsdtFuturesSides.Short => BitgetConstants.OrderSide.Sell,
                    _ => BitgetConstants.OrderSide.Buy,
                };
                // Short positions get a negative amount, e.g. a short with total 2 becomes -2, so
                // the sign of PositionAmt carries the direction.
                var positionAmt = positionSide == BitgetConstants.OrderSide.Sell ? -total : total;

                // Leverage is cast to int, which truncates fractions such as 12.5 to 12; any
                // marginMode other than "isolated" in any case is reported as not isolated.
                positions.Add(new PositionEntry(
                    Symbol: p.Symbol ?? string.Empty,
                    EntryPrice: ParseDecimal(p.OpenPriceAvg),
                    PositionAmt: positionAmt,
                    UnrealizedProfit: unrealizedPl,
                    Leverage: (int)ParseDecimal(p.Leverage),
                    PositionSide: positionSide,
                    Isolated: string.Equals(
                        p.MarginMode,
                        "isolated",
                        StringComparison.OrdinalIgnoreCase)));
            }
        }

        return new AccountInfoResult(
            balances: balances,
            positions: positions,
            totalWalletBalance: totalEquity,
            totalUnrealizedProfit: totalUnrealizedPl,
            availableBalance: totalAvailable,
            totalMarginBalance: totalEquity + totalUnrealizedPl);
    }

    /// <summary>
    /// Accepts any number style under invariant culture, so "1,000.5" parses as 1000.5; null, empty
    /// or invalid text gives 0 instead of throwing.
    /// </summary>
    private static decimal ParseDecimal(string? value)
        => decimal.TryParse(
            value,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0m;

    #endregion

    #region 내부 클래스

    private sealed class BalanceEntry(string asset, decimal free, decimal locked, decimal total) : IBalance
    {
        public string Asset => asset;
        public decimal Free => free;
        public decimal Locked => locked;
        public decimal Total => total;
    }

    private sealed class PositionEntry(
        string Symbol,
        decimal EntryPrice,
        decimal PositionAmt,
        decimal UnrealizedProfit,
        int Leverage,
        string PositionSide,
        bool Isolated) : IMarginPosition
    {
        public string Symbol { get; } = Symbol;
        public decimal EntryPrice { get; } = EntryPrice;
        public decimal PositionAmt { get; } = PositionAmt;
        public decimal UnrealizedProfit { get; } = UnrealizedProfit;
        /// <summary>
        /// Derived from the signed amount, so both long and short entries report true.
        /// </summary>
        public bool HasPosition => PositionAmt != 0m;
        public int Leverage { get; } = Leverage;
        public string PositionSide { get; } = PositionSide;
        public bool Isolated { get; } = Isolated;
    }

    private sealed class AccountInfoResult(
        IReadOnlyList<IBalance> balances,
        IReadOnlyList<IPosition> positions,
        decimal? totalWalletBalance,
        decimal? totalUnrealizedProfit,
        decimal? availableBalance,
        decimal? totalMarginBalance) : IAccountInfo
    {
        /// <summary>
        /// CanTrade is fixed at true and does not depend on either response.
        /// </summary>
        public bool CanTrade => true;
        public IReadOnlyList<IBalance> Balances { get; } = balances;
        public IReadOnlyList<IPosition> Positions { get; } = positions;
        public decimal? TotalWalletBalance { get; } = totalWalletBalance;
        public decimal? TotalUnrealizedProfit { get; } = totalUnrealizedProfit;
        public decimal? AvailableBalance { get; } = availableBalance;
        public decimal? TotalMarginBalance { get; } = totalMarginBalance;
    }

    #endregion
}

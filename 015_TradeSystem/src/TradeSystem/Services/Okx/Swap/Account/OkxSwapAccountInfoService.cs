/*
 * Fetches an OKX swap account's balances and open swap positions through signed HTTP calls and
 * maps them into the trading system's account abstractions. GetAccountInfo sends the balance and
 * positions requests concurrently and throws only when the balance reply reports a non-success
 * code. It then awaits the instrument service so contract sizes are available, and only after that
 * does it map positions, scaling them from contracts into base amounts. MapAccountInfo reads just
 * the first balance entry, sums free balances and unrealized profit, and wraps the results in
 * small immutable private types. ValidateCredentials calls the same balance endpoint and turns any
 * exception into false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlgoOrderModels;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Account;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Okx.Common;
using TradeSystem.Services.Okx.Swap.MarketData;

namespace TradeSystem.Services.Okx.Swap.Account
{
    /// <summary>
    /// OKX Swap account information service.
    /// </summary>
    public sealed class OkxSwapAccountInfoService : OkxAuthenticatedHttpService, IAccountInfoService
    {
        /// <summary>
        /// Shared with the mapping step: GetAccountInfo awaits GetContractSize on it before
        /// MapAccountInfo calls GetContractSizeOrDefault, so the lookup order matters.
        /// </summary>
        private readonly OkxSwapInstrumentService _instrumentService;

        public OkxSwapAccountInfoService(
            HttpClient httpClient,
            ILogger<OkxSwapAccountInfoService> logger,
            IServerTimeSynchronizer timeSynchronizer,
            OkxSwapInstrumentService instrumentService)
            : base(httpClient, logger, timeSynchronizer)
        {
            _instrumentService = instrumentService;
        }

        /// <inheritdoc />
        protected override string MarketTypeLabel => "Swap";

        /// <inheritdoc />
        public async Task<IAccountInfo> GetAccountInfo(
            ExchangeCredentials credentials,
            bool omitZeroBalances = true,
            CancellationToken cancellationToken = default)
        {
            Logger.LogInformation("Retrieving account info for OKX Swap");

            // Both requests are started here, before any await, so they run at the same time.
            var accountTask = GetSigned<AccountBalanceResponse>(
                OkxApiEndpoints.AccountBalance, string.Empty, credentials, cancellationToken);
            // The query string limits the positions request to SWAP instruments.
            var positionsTask = GetSigned<PositionsResponse>(
                OkxApiEndpoints.AccountPositions, "instType=SWAP", credentials, cancellationToken);

            // Task.WhenAll rethrows if either request throws, so a failed positions call fails the
            // whole method even though its reply code is never inspected.
            await Task.WhenAll(accountTask, positionsTask).ConfigureAwait(false);

            // Both tasks have already completed at this point, so reading Result does not block.
            var accountData = accountTask.Result;
            var positionsData = positionsTask.Result;
            if (accountData.Code != OkxApiCodes.Success)
            {
                throw new InvalidOperationException($"Failed to fetch OKX Swap balance: {accountData.Code} - {accountData.Msg}");
            }

            // Loads the contract sizes on the first call, so positions are scaled to base units
            // rather than left in contracts.
            await _instrumentService.GetContractSize(string.Empty, cancellationToken).ConfigureAwait(false);

            return MapAccountInfo(accountData, positionsData, omitZeroBalances);
        }

        /// <inheritdoc />
        public async Task<bool> ValidateCredentials(
            ExchangeCredentials credentials,
            CancellationToken cancellationToken = default)
        {
            Logger.LogInformation("Validating OKX Swap API credentials");
            // Every exception, including a cancellation, is logged and reported as false rather
            // than propagated.
            try
            {
                var response = await GetSigned<AccountBalanceResponse>(
                    OkxApiEndpoints.AccountBalance, string.Empty, credentials, cancellationToken)
                    .ConfigureAwait(false);
                return response.Code == OkxApiCodes.Success;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to validate OKX Swap credentials");
                return false;
            }
        }

        private IAccountInfo MapAccountInfo(
            AccountBalanceResponse? accountResponse,
            PositionsResponse? positionsResponse,
            bool omitZeroBalances)
        {
            var balances = new List<IBalance>();
            decimal totalEq = 0;
            decimal totalAvailBal = 0;

            // A null response, null data or an empty list leaves the balances empty and the equity
            // and available totals at zero.
            if (accountResponse?.Data is { Count: > 0 })
            {
                var account = accountResponse.Data[0];
                totalEq = ParseDecimal(account.TotalEq);

                if (account.Details is not null)
                {
                    foreach (var detail in account.Details)
                    {
                        // Entries without a currency are skipped entirely and add nothing to the
                        // available total.
                        if (string.IsNullOrEmpty(detail.Ccy))
                        {
                            continue;
                        }

                        var free = ParseDecimal(detail.AvailBal);
                        var locked = ParseDecimal(detail.FrozenBal);
                        var total = ParseDecimal(detail.Bal);

                        // Free balance is added before the zero filter below, so omitted rows
                        // still count toward the available total.
                        totalAvailBal += free;

                        // The filter uses the total balance. An entry whose Bal is "0" is dropped
                        // whatever its free or frozen amounts are.
                        if (omitZeroBalances && total == decimal.Zero)
                        {
                            continue;
                        }

                        balances.Add(new BalanceItem(detail.Ccy, free, locked, total));
                    }
                }
            }

            var positions = new List<IPosition>();
            decimal totalUpl = 0;

            if (positionsResponse?.Data is not null)
            {
                foreach (var posData in positionsResponse.Data)
                {
                    var pos = ParseDecimal(posData.Pos);
                    // A missing or unparseable pos also parses to zero, so such rows are skipped
                    // as if flat.
                    if (pos == decimal.Zero)
                    {
                        continue;
                    }

                    var upl = ParseDecimal(posData.Upl);
                    totalUpl += upl;

                    // The side is upper-cased before it is compared with the OkxPosSide constants.
                    // In net mode, or for an unrecognised value, the sign decides: pos -3 gives
                    // Short and pos 2 gives Long. Zero cannot reach here.
                    var side = posData.PosSide?.ToUpperInvariant() switch
                    {
                        OkxPosSide.Long => OkxPosSide.Long,
                        OkxPosSide.Short => OkxPosSide.Short,
                        OkxPosSide.Net => pos >= 0 ? OkxPosSide.Long : OkxPosSide.Short,
                        _ => pos >= 0 ? OkxPosSide.Long : OkxPosSide.Short
                    };

                    var instId = posData.InstId ?? string.Empty;
                    // If the instrument is unknown, the default value from the instrument service
                    // is used.
                    var contractSize = _instrumentService.GetContractSizeOrDefault(instId);
                    // The sign is kept, so a net short stays negative. For example, 5 contracts
                    // with a contract size of 0.01 give 0.05.
                    var positionAmt = pos * contractSize;

                    // Leverage is cast from decimal to int, which truncates, so "2.5" becomes 2.
                    // Isolated is true only when mgnMode matches the isolated constant, ignoring
                    // case.
                    positions.Add(new MarginPositionItem(
                        instId,
                        ParseDecimal(posData.AvgPx),
                        positionAmt,
                        upl,
                        (int)ParseDecimal(posData.Lever),
                        side,
                        string.Equals(posData.MgnMode, OkxTradeMode.Isolated, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // Margin balance is equity plus the summed unrealized profit. For example, totalEq
            // 1000 and upl -50 give 950.
            return new AccountInfo(
                balances,
                positions,
                totalWalletBalance: totalEq,
                totalUnrealizedProfit: totalUpl,
                availableBalance: totalAvailBal,
                totalMarginBalance: totalEq + totalUpl);
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts signs, exponents, thousands
        /// separators and currency symbols. Null, empty or invalid text returns zero, so a missing
        /// field cannot be told apart from a real zero.
        /// </summary>
        private static decimal ParseDecimal(string? value)
        {
            if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                return decimal.Zero;
            }

            return result;
        }

        private sealed class BalanceItem : IBalance
        {
            public BalanceItem(string asset, decimal free, decimal locked, decimal total)
            {
                Asset = asset;
                Free = free;
                Locked = locked;
                Total = total;
            }

            public string Asset { get; }
            public decimal Free { get; }
            public decimal Locked { get; }
            public decimal Total { get; }
        }

        private sealed class MarginPositionItem : IMarginPosition, IPosition
        {
            public MarginPositionItem(
                string symbol,
                decimal entryPrice,
                decimal positionAmt,
                decimal unrealizedProfit,
                int leverage,
                string positionSide,
                bool isolated)
            {
                Symbol = symbol;
                EntryPrice = entryPrice;
                PositionAmt = positionAmt;
                UnrealizedProfit = unrealizedProfit;
                Leverage = leverage;
                PositionSide = positionSide;
                Isolated = isolated;
            }

            public string Symbol { get; }
            public decimal EntryPrice { get; }
            public decimal PositionAmt { get; }
            public decimal UnrealizedProfit { get; }
            /// <summary>
            /// Derived from the scaled amount. Items built in MapAccountInfo always have a non-zero
            /// pos.
            /// </summary>
            public bool HasPosition => PositionAmt != decimal.Zero;
            public int Leverage { get; }
            public string PositionSide { get; }
            public bool Isolated { get; }
        }

        private sealed class AccountInfo : IAccountInfo
        {
            public AccountInfo(
                IReadOnlyList<IBalance> balances,
                IReadOnlyList<IPosition> positions,
                decimal? totalWalletBalance,
                decimal? totalUnrealizedProfit,
                decimal? availableBalance,
                decimal? totalMarginBalance)
            {
                Balances = balances;
                Positions = positions;
                TotalWalletBalance = totalWalletBalance;
                TotalUnrealizedProfit = totalUnrealizedProfit;
                AvailableBalance = availableBalance;
                TotalMarginBalance = totalMarginBalance;
            }

            /// <summary>
            /// Always reports true; nothing in the response is checked for this.
            /// </summary>
            public bool CanTrade => true;
            public IReadOnlyList<IBalance> Balances { get; }
            public IReadOnlyList<IPosition> Positions { get; }
            public decimal? TotalWalletBalance { get; }
            public decimal? TotalUnrealizedProfit { get; }
            public decimal? AvailableBalance { get; }
            public decimal? TotalMarginBalance { get; }
        }
    }
}

namespace AlgoOrderModels
{
    /// <summary>
    /// Deserialization target for the positions endpoint. Code and Msg are parsed but are not read
    /// by MapAccountInfo.
    /// </summary>
    internal sealed class PositionsResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("msg")]
        public string? Msg { get; set; }

        [JsonPropertyName("data")]
        public List<PositionData>? Data { get; set; }
    }

    /// <summary>
    /// Every numeric field is kept as a string and converted by ParseDecimal. PosId is deserialized
    /// but not used by the mapping.
    /// </summary>
    internal sealed class PositionData
    {
        [JsonPropertyName("instId")]
        public string? InstId { get; set; }

        [JsonPropertyName("posId")]
        public string? PosId { get; set; }

        [JsonPropertyName("posSide")]
        public string? PosSide { get; set; }

        [JsonPropertyName("pos")]
        public string? Pos { get; set; }

        [JsonPropertyName("avgPx")]
        public string? AvgPx { get; set; }

        [JsonPropertyName("upl")]
        public string? Upl { get; set; }

        [JsonPropertyName("lever")]
        public string? Lever { get; set; }

        [JsonPropertyName("mgnMode")]
        public string? MgnMode { get; set; }
    }
}

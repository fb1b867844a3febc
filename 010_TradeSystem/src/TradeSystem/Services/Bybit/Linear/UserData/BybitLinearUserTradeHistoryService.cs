using System.Globalization;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bybit.Common;

namespace TradeSystem.Services.Bybit.Linear.UserData;

/// <summary>
/// Bybit linear user trade-history (execution list, <c>GET /v5/execution/list</c>) over signed REST.
/// </summary>
public sealed class BybitLinearUserTradeHistoryService : BaseBybitSignedHttpService, IUserTradeHistoryService
{
    private readonly ICredentialStorage credentialStorage;

    public BybitLinearUserTradeHistoryService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BybitLinearUserTradeHistoryService> logger,
        IServerTimeSynchronizer? timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.credentialStorage = credentialStorage;
    }

    protected override string MarketTypeLabel => BybitLinearConstants.LinearMarketTypeLabel;

    public string ExchangeId => BybitLinearConstants.ExchangeId;

    public MarketType MarketType => MarketType.Futures;

    public bool RequiresSymbol => false;

    /// <summary>
    /// Fetches the signed execution (trade) list.
    /// <c>symbol</c>/<c>startTime</c>/<c>endTime</c>/<c>limit</c> are passed through to the exchange
    /// as query arguments; <paramref name="limit"/> is capped at Bybit's maximum (100).
    /// Returns an empty collection when the user has no API credentials.
    /// </summary>
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        this.Logger.LogInformation(
            "Fetching Bybit linear trade history symbol={Symbol}, limit={Limit}",
            symbol ?? "<all>", limit);

        try
        {
            // Credentials are looked up on every call, so a key added or removed takes effect on
            // the next fetch.
            var credentials = await this.credentialStorage.Get(BybitLinearConstants.ExchangeName);
            if (credentials == null)
            {
                this.Logger.LogWarning("No Bybit linear API credentials found");

                return Array.Empty<IUserTrade>();
            }

            var query = BuildExecutionListQuery(symbol, startTime, endTime, limit);

            var response = await this.GetSigned<BybitExecutionListResponse>(
                BybitLinearConstants.ExecutionListPath,
                query,
                credentials);

            // A non-zero retCode is logged and raised as an exception, so callers can tell an
            // exchange error from an empty history.
            if (response.RetCode != 0)
            {
                this.Logger.LogWarning(
                    "Bybit linear trade history error: retCode={RetCode}, retMsg={RetMsg}",
                    response.RetCode,
                    response.RetMsg);

                throw new InvalidOperationException(
                    $"Bybit linear trade history error: retCode={response.RetCode}, retMsg={response.RetMsg}");
            }

            // Keep only Trade executions; rows without an execType are kept as fills.
            var executions = response.Result?.List ?? new List<BybitExecutionDto>();
            var trades = new List<IUserTrade>(executions.Count);

            foreach (var dto in executions)
            {
                // Rows with an execType other than Trade are dropped, while rows with a missing or
                // empty execType pass through and are mapped as fills.
                if (!string.IsNullOrEmpty(dto.ExecType)
                    && !string.Equals(
                        dto.ExecType,
                        BybitLinearConstants.ExecutionTradeType,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Rows that cannot be mapped are skipped silently, so the count logged below can
                // be lower than the page returned.
                var trade = MapTrade(dto);

                if (trade != null)
                {
                    trades.Add(trade);
                }
            }

            this.Logger.LogInformation("Retrieved {Count} Bybit linear trades", trades.Count);

            return trades;
        }
        catch (Exception ex)
        {
            this.Logger.LogError(
                ex,
                "Exception while fetching Bybit linear trade history");

            // Transport, deserialization and retCode failures are logged and rethrown, unlike the
            // missing-credential case, which returns empty.
            throw;
        }
    }

    /// <summary>
    /// Builds the signed <c>GET /v5/execution/list</c> query string. <c>limit</c> is capped at
    /// Bybit's maximum (100); the per-symbol/time filters are optional pass-throughs.
    /// </summary>
    private static string BuildExecutionListQuery(
        string? symbol,
        long? startTime,
        long? endTime,
        int limit)
    {
        // Bybit caps the execution list page at 100; oversize from a caller clamps here rather
        // than failing the request.
        var clampedLimit = Math.Min(limit, 100);
        // A limit of zero or below is not raised to one here and goes to the exchange unchanged;
        // only values above 100 are clamped, for example 500 becomes 100.
        var query = BybitLinearConstants.ExecutionLimitParamPrefix + clampedLimit;

        // An empty symbol is treated like null, which queries every symbol, consistent with
        // RequiresSymbol being false.
        if (!string.IsNullOrEmpty(symbol))
        {
            query += BybitLinearConstants.ExecutionSymbolParamPrefix + symbol;
        }

        if (startTime.HasValue)
        {
            query += BybitLinearConstants.ExecutionStartTimeParamPrefix
                + startTime.Value;
        }

        if (endTime.HasValue)
        {
            query += BybitLinearConstants.ExecutionEndTimeParamPrefix
                + endTime.Value;
        }

        return query;
    }

    /// <summary>
    /// Maps one execution row onto a user trade; rows without symbol or execution id, or with an
    /// unparsable or non-positive price/quantity, yield <c>null</c>.
    /// </summary>
    private static IUserTrade? MapTrade(BybitExecutionDto dto)
    {
        if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.ExecId))
        {
            return null;
        }

        // A non-positive quantity is rejected, but a zero or negative price passes this check.
        if (!decimal.TryParse(
                dto.ExecPrice,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var execPrice)
            || !decimal.TryParse(
                dto.ExecQty,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var execQty)
            || execQty <= 0m)
        {
            return null;
        }

        // An unparsable fee leaves commission at zero and an unparsable ExecTime leaves time at
        // zero, instead of the row being rejected.
        decimal.TryParse(
            dto.ExecFee,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var commission);
        // ExecTime is parsed with the current culture, unlike the decimals above, which use the
        // invariant culture.
        long.TryParse(dto.ExecTime, out var time);

        // Explicit Buy/Sell mapping from the wire side; unknown tokens fall back to Buy.
        var normalizedSide = dto.Side?.ToUpperInvariant();
        // Any side token other than the buy or sell token, null included, is recorded as a Buy.
        var side = normalizedSide == BybitLinearConstants.OrderSideBuyToken
            ? OrderSide.Buy
            : normalizedSide == BybitLinearConstants.OrderSideSellToken
                ? OrderSide.Sell
                : OrderSide.Buy;

        return new BybitUserTrade(
            dto.Symbol,
            FormatExecutionId(dto.ExecId),
            FormatExecutionId(dto.OrderId),
            side,
            execPrice,
            execQty,
            commission,
            dto.FeeCurrency ?? BybitLinearConstants.DefaultFeeCurrency,
            time,
            dto.IsMaker);
    }

    /// <summary>
    /// Maps a Bybit order/execution id onto the numeric id used by user trades.
    /// </summary>
    private static long FormatExecutionId(string executionId)
    {
        return SymbolIdHasher.ParseSymbolId(executionId);
    }
}

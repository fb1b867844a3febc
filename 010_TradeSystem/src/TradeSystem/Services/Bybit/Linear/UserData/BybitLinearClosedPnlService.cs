/*
 * Fetches closed-position profit and loss for linear contracts through a signed GET request and
 * turns the entries into IClosedPnl objects. GetClosedPnl loads the "bybit" credentials, builds
 * the query with BuildQueryString, calls the inherited GetSigned, and maps each returned record
 * that has a symbol. Missing credentials or a nonzero RetCode give an empty list rather than an
 * error. Any exception is logged and then rethrown to the caller.
 */
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Position;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit.Common;
using System.Net.Http;

namespace TradeSystem.Services.Bybit.Linear.UserData;

/// <summary>
/// Linear (USDT-margined perpetual) 종료 손익 REST 서비스.
/// Bybit V5 `/v5/position/closed-pnl` 엔드포인트 (category=linear 고정).
/// </summary>
public sealed class BybitLinearClosedPnlService : BaseBybitSignedHttpService, IClosedPnlService {
    /// <summary>
    /// Credentials are read on each call rather than held, so stored changes apply to the next
    /// request.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => "Linear";
    public string ExchangeId => "bybit";
    public MarketType MarketType => MarketType.Futures;

    public BybitLinearClosedPnlService(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BybitLinearClosedPnlService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer) {
        _credentialStorage = credentialStorage;
    }

    public async Task<IReadOnlyList<IClosedPnl>> GetClosedPnl(
        string? symbol = null, long? startTime = null, long? endTime = null, int limit = 50) {
        this.Logger.LogInformation(
            "Bybit Linear 종료 손익 조회 - Symbol: {Symbol}, Limit: {Limit}",
            symbol ?? "(all)", limit);

        try {
            // A null result is the only credential case handled here, and it returns an empty list
            // without making a request.
            var credentials = await _credentialStorage.Get("bybit");
            if (credentials is null) {
                this.Logger.LogWarning("Bybit 자격증명 미설정 - 빈 리스트 반환");
                return Array.Empty<IClosedPnl>();
            }

            var query = BuildQueryString(symbol, startTime, endTime, limit);
            var response = await GetSigned<ClosedPnlResponse>(
                "/v5/position/closed-pnl", query, credentials);
            // The exchange reports failure through RetCode, so an HTTP-level success can still
            // produce an empty list here.
            if (response.RetCode != 0) {
                this.Logger.LogWarning(
                    "Bybit 종료 손익 조회 응답 비정상: RetCode={RetCode}, RetMsg={RetMsg}",
                    response.RetCode, response.RetMsg);
                return Array.Empty<IClosedPnl>();
            }

            // A null result or list is treated as zero records, and the method then returns an
            // empty list.
            var list = response.Result?.List ?? new List<RawClosedPnlRecord>();
            var items = new List<IClosedPnl>(list.Count);
            foreach (var dto in list) {
                // Entries without a symbol are dropped, so the count returned can be lower than
                // the count received.
                if (string.IsNullOrEmpty(dto.Symbol)) {
                    continue;
                }
                items.Add(new ClosedPnlRecord(dto));
            }

            this.Logger.LogInformation("Bybit Linear 종료 손익 조회 완료 - 갯수: {Count}", items.Count);
            return items;
        }
        catch (Exception ex) {
            this.Logger.LogError(ex, "Bybit Linear 종료 손익 조회 실패");
            // The caller gets the original exception after it is logged, and no empty list is
            // returned on this path.
            throw;
        }
    }

    private static string BuildQueryString(
        string? symbol, long? startTime, long? endTime, int limit) {
        // The requested limit is capped at 100, so a request for 500 sends limit=100. A value
        // below 100, such as 0 or a negative number, is passed through unchanged.
        var capped = Math.Min(limit, 100);
        // The category is always linear. The optional filters are appended only when present, so
        // with no symbol and no times the query is just category and limit.
        var query = $"category=linear&limit={capped}";
        if (!string.IsNullOrEmpty(symbol)) {
            query += $"&symbol={symbol}";
        }
        if (startTime.HasValue) {
            query += $"&startTime={startTime.Value}";
        }
        if (endTime.HasValue) {
            query += $"&endTime={endTime.Value}";
        }
        return query;
    }
}

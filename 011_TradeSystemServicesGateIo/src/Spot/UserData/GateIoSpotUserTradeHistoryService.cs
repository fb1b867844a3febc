/*
 * Fetches the user's spot trade history from Gate.io's authenticated REST endpoint and maps each
 * JSON item to a GateIoUserTrade. Credentials are loaded for every call, and missing or invalid
 * ones give an empty list instead of a request. Limit, page, pair and an optional time window
 * become query parameters. The window is capped at 30 days and sent in seconds. Items lacking a
 * pair or a positive trade id are dropped.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Spot.UserData;

public sealed class GateIoSpotUserTradeHistoryService : IUserTradeHistoryService
{
    private const string MyTradesPath = "/spot/my_trades";
    /// <summary>
    /// Requested limits are clamped to the range 1..MaxLimit before sending.
    /// </summary>
    private const int MaxLimit = 1000;
    private static readonly TimeSpan MaxWindow = TimeSpan.FromDays(30);

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<GateIoSpotUserTradeHistoryService> _logger;

    public GateIoSpotUserTradeHistoryService(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<GateIoSpotUserTradeHistoryService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public string ExchangeId => "GateIo";

    public MarketType MarketType => MarketType.Spot;

    public bool RequiresSymbol => false;

    /// <summary>
    /// Interface entry point: always asks for page 1 and cannot be cancelled.
    /// </summary>
    public Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500) =>
        GetTradesAsync(symbol, startTime, endTime, 1, limit, CancellationToken.None);

    public async Task<IReadOnlyList<IUserTrade>> GetTradesAsync(
        string? symbol,
        long? fromMs,
        long? toMs,
        int page,
        int limit,
        CancellationToken cancellationToken)
    {
        var credentials = await _credentialStorage.Get("GateIo").ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
        {
            _logger.LogWarning("[Service] [GateIo] [Spot] [TradeHistory] Нет валидных credentials — пустой результат");
            return Array.Empty<IUserTrade>();
        }

        // Out-of-range values are clamped, not rejected. For example, limit 5000 becomes "1000",
        // and page 0 becomes "1".
        var query = new Dictionary<string, string>
        {
            ["limit"] = Math.Clamp(limit, 1, MaxLimit).ToString(),
            ["page"] = Math.Max(1, page).ToString(),
        };
        // Without a symbol no currency_pair is sent, so the request is not limited to one pair
        // (RequiresSymbol is false).
        if (!string.IsNullOrEmpty(symbol))
            query["currency_pair"] = symbol;

        // With neither bound given, no from/to is sent at all.
        if (fromMs.HasValue || toMs.HasValue)
        {
            // A missing end defaults to now. A missing start defaults to 30 days before the end.
            var effectiveTo = toMs.HasValue ? toMs.Value : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var effectiveFrom = fromMs.HasValue
                ? fromMs.Value
                : effectiveTo - (long)MaxWindow.TotalMilliseconds;

            // Too-wide windows keep their most recent 30 days. For example, a 45-day span logs 45
            // and moves from to to minus 2,592,000,000 ms.
            if (effectiveTo - effectiveFrom > (long)MaxWindow.TotalMilliseconds)
            {
                _logger.LogWarning(
                    "[Service] [GateIo] [Spot] [TradeHistory] Окно {Days} дн. > 30 — обрезано к концу окна",
                    (effectiveTo - effectiveFrom) / 86_400_000);
                effectiveFrom = effectiveTo - (long)MaxWindow.TotalMilliseconds;
            }

            // Milliseconds are converted to seconds by integer division, so sub-second parts are
            // truncated. For example, 1,700,000,000,999 ms is sent as 1700000000.
            query["from"] = (effectiveFrom / 1000).ToString();
            query["to"] = (effectiveTo / 1000).ToString();
        }

        _logger.LogInformation(
            "[Service] [GateIo] [Spot] [TradeHistory] Запрос: Symbol={Symbol}, Page={Page}, Limit={Limit}, From={From}, To={To}",
            symbol ?? "*", page, limit,
            query.GetValueOrDefault("from") ?? "-",
            query.GetValueOrDefault("to") ?? "-");

        using var document = await _http
            .GetAsync(MyTradesPath, query, credentials, cancellationToken)
            .ConfigureAwait(false);

        // A response root that is not an array yields an empty list.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return Array.Empty<IUserTrade>();

        var list = new List<IUserTrade>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var trade = Map(item);
            if (trade is not null)
                list.Add(trade);
        }
        return list;
    }

    /// <summary>
    /// Returns null, so the caller skips the item, when currency_pair is empty or id is missing or
    /// not positive.
    /// </summary>
    private static GateIoUserTrade? Map(JsonElement item)
    {
        var currencyPair = GateIoJson.ReadString(item, "currency_pair");
        if (string.IsNullOrEmpty(currencyPair) ||
            !GateIoJson.ReadInt64(item, "id", out var tradeId) ||
            tradeId <= 0)
        {
            return null;
        }

        // order_id is optional. If it can't be read, orderId keeps the value the out parameter was
        // given.
        GateIoJson.ReadInt64(item, "order_id", out var orderId);
        var feeRaw = GateIoJson.ReadDecimalOrDefault(item, "fee");
        var role = GateIoJson.ReadString(item, "role");

        return new GateIoUserTrade(
            currencyPair,
            tradeId,
            orderId,
            GateIoUserDataMapping.SideFromString(GateIoJson.ReadString(item, "side")),
            GateIoJson.ReadDecimalOrDefault(item, "price"),
            GateIoJson.ReadDecimalOrDefault(item, "amount"),
            Math.Abs(feeRaw),
            GateIoJson.ReadString(item, "fee_currency") ?? string.Empty,
            GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time"),
            string.Equals(role, "maker", StringComparison.OrdinalIgnoreCase));
    }
}

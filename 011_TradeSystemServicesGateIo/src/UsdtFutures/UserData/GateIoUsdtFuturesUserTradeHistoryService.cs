/*
 * Fetches the user's USDT-M futures trades over REST for backfill. It checks stored credentials,
 * builds a seconds-based time window and a clamped limit, calls the authenticated endpoint, and
 * maps each array row into a GateIoUserTrade. Contract sizes are loaded from the shared cache only
 * when the response has rows. Missing credentials, a missing futures account or a non-array
 * response all yield an empty list instead of an error.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.UserData;

/// <summary>
/// История собственных сделок USDT-M Futures — <c>GET /futures/usdt/my_trades_timerange</c>
/// — backfill-источник вкладки «Сделки». Символ не обязателен (<see cref="RequiresSymbol"/>);
/// символ каждой строки берётся из её поля <c>contract</c>. Окно по умолчанию — последние
/// 7 дней (<see cref="DefaultWindow"/>), клэмп <c>limit</c> 1..1000.
///
/// Размер контракта нужен для пересчёта сырой <c>size</c> в монеты —
/// кэш <see cref="GateIoContractSizeCache"/>.
/// </summary>
public sealed class GateIoUsdtFuturesUserTradeHistoryService : IUserTradeHistoryService
{
    private const string MyTradesPath = "/futures/usdt/my_trades_timerange";
    private const int MaxLimit = 1000;
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromDays(7);

    private readonly GateIoAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly GateIoContractSizeCache _contractSizes;
    private readonly ILogger<GateIoUsdtFuturesUserTradeHistoryService> _logger;

    public GateIoUsdtFuturesUserTradeHistoryService(
        GateIoAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        GateIoContractSizeCache contractSizes,
        ILogger<GateIoUsdtFuturesUserTradeHistoryService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _contractSizes = contractSizes;
        _logger = logger;
    }

    public string ExchangeId => GateIoExchange.Id;
    public MarketType MarketType => MarketType.Futures;
    public bool RequiresSymbol => false;

    /// <inheritdoc />
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        var credentials = await _credentialStorage.Get(ExchangeId);
        // Null or invalid credentials stop the call before any HTTP request is made.
        if (credentials is null || !credentials.IsValid)
        {
            _logger.LogWarning("[Service] [GateIo] [Futures] [TradeHistory] Нет валидных credentials — пустой результат");
            return [];
        }

        var to = endTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The bounds are Unix milliseconds. With neither bound given, the window ends now and
        // starts 7 days earlier: for example, to=1,700,000,000,000 gives from=1,699,395,200,000.
        var from = startTime ?? to - (long)DefaultWindow.TotalMilliseconds;

        // The endpoint takes seconds, so both bounds are divided by 1000 with integer truncation.
        // The limit is clamped, so 0 becomes 1 and 5000 becomes 1000.
        var query = new Dictionary<string, string>
        {
            ["from"] = (from / 1000).ToString(),
            ["to"] = (to / 1000).ToString(),
            ["limit"] = Math.Clamp(limit, 1, MaxLimit).ToString(),
        };
        if (!string.IsNullOrEmpty(symbol))
            query["contract"] = symbol;

        // This log shows the requested limit and the millisecond bounds, not the clamped,
        // second-based values actually sent.
        _logger.LogInformation(
            "[Service] [GateIo] [Futures] [TradeHistory] Запрос: Symbol={Symbol}, From={From}, To={To}, Limit={Limit}",
            symbol ?? "*", from, to, limit);

        // Аккаунт без фьючерсного счёта — пустой результат.
        JsonDocument doc;
        try
        {
            doc = await _http.GetAsync(MyTradesPath, query, credentials);
        }
        catch (GateIoApiException ex) when (ex.IsFuturesAccountMissing)
        {
            return [];
        }
        // Declared after the try, so only a successfully returned document is disposed when the
        // method exits.
        using var _ = doc;

        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return [];

        // Без размеров контрактов объёмы остались бы в контрактах, а не в монетах.
        if (doc.RootElement.GetArrayLength() > 0)
            await _contractSizes.EnsureLoadedAsync();

        var records = new List<IUserTrade>();
        // Rows that fail mapping are skipped, so the result can be shorter than the response
        // array.
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (Map(item) is { } trade)
                records.Add(trade);
        }

        return records;
    }

    /// <summary>
    /// Одна строка REST-истории фьючерсных сделок; символ — по полю
    /// <c>contract</c> самой строки.
    /// </summary>
    private GateIoUserTrade? Map(JsonElement item)
    {
        // The contract field is the only source of the symbol, so a row without it is dropped.
        var contract = GateIoJson.ReadString(item, "contract");
        if (string.IsNullOrEmpty(contract))
            return null;
        // trade_id is preferred; if it is missing or non-positive, id is used instead, and the row
        // is dropped when both fail.
        if (!GateIoJson.ReadInt64(item, "trade_id", out var tradeId) || tradeId <= 0)
        {
            if (!GateIoJson.ReadInt64(item, "id", out tradeId) || tradeId <= 0)
                return null;
        }
        // A missing order_id does not drop the row.
        _ = GateIoJson.ReadInt64(item, "order_id", out var orderId);

        // The sign of size gives the side and its magnitude the quantity: size -3 with a contract
        // size of 0.01 becomes a Sell of 0.03. The fee is taken as an absolute value and is always
        // labelled USDT.
        var rawSize = GateIoJson.ReadDecimalOrDefault(item, "size");
        var contractSize = _contractSizes.GetOrDefault(contract);

        // IsMaker is true only when role equals "maker" ignoring case; a missing or different role
        // gives false.
        return new GateIoUserTrade(
            contract,
            tradeId,
            orderId,
            rawSize < decimal.Zero ? OrderSide.Sell : OrderSide.Buy,
            GateIoJson.ReadDecimalOrDefault(item, "price"),
            Math.Abs(rawSize) * contractSize,
            Math.Abs(GateIoJson.ReadDecimalOrDefault(item, "fee")),
            "USDT",
            GateIoUserDataMapping.ReadTimeMs(item, "create_time_ms", "create_time"),
            string.Equals(GateIoJson.ReadString(item, "role"), "maker", StringComparison.OrdinalIgnoreCase));
    }
}

/*
 * Loads the current open spot orders for one symbol, or for every symbol kept in the stored
 * trading data, by calling two signed GET endpoints per symbol: one for regular pending orders and
 * one for trigger (plan) orders. LoadOpenOrders first fetches credentials and returns an empty
 * list when they are missing or invalid. It then starts one LoadOrdersForSymbol task per symbol
 * and concatenates the results. Each per-symbol load runs the pending query before the plan query
 * and maps every raw record through a static mapper that drops records it cannot use. Query errors
 * are logged and rethrown, so one failing symbol fails the whole load.
 */
using System.Globalization;
using System.Text.Json;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Spot.Trading.Dto;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading;

/// <summary>
/// Bitget Spot 미체결 주문 조회기.
/// 일반 주문과 trigger(plan) 주문을 각각 조회해 합친다.
/// </summary>
public sealed class BitgetSpotOpenOrdersLoader : BitgetAuthenticatedHttpService, IOpenOrdersLoader
{
    /// <summary>
    /// Source of the exchange credentials; they are read on every LoadOpenOrders call and not kept
    /// here.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// Supplies the list of known spot symbols that is used when no symbol is given.
    /// </summary>
    private readonly ITradingDataStorage _tradingDataStorage;

    protected override string MarketTypeLabel => StringCache.GetText198();

    public MarketType MarketType => MarketType.Spot;

    public BitgetSpotOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ITradingDataStorage tradingDataStorage,
        ILogger<BitgetSpotOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _tradingDataStorage = tradingDataStorage;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(
            StringCache.GetString473(),
            symbol ?? StringCache.GetText354());

        // Credentials are looked up under the same key that is later written into the Exchange
        // field of each mapped order (StringCache.GetText2).
        var credentials = await _credentialStorage.Get(StringCache.GetText2())
            .ConfigureAwait(false);
        // A null or invalid credential set counts as nothing to report: a warning is logged and an
        // empty list is returned without any HTTP call.
        if (credentials is null || !credentials.IsValid)
        {
            Logger.LogWarning(StringCache.GetString474());
            return Array.Empty<ActiveOrder>();
        }

        // A non-empty symbol skips the stored list and queries just that symbol; an empty string
        // falls through to the stored-symbol path, just like null.
        if (!string.IsNullOrEmpty(symbol))
        {
            return await LoadOrdersForSymbol(symbol, credentials, cancellationToken)
                .ConfigureAwait(false);
        }

        // symbol 미지정 → 저장된 Spot 심볼 각각 조회.
        var pairSymbols = _tradingDataStorage.CurrentData.BitgetSpotKnownSymbols;
        if (pairSymbols.Count == 0)
        {
            Logger.LogInformation(
                StringCache.GetString475());
            return Array.Empty<ActiveOrder>();
        }

        Logger.LogInformation(
            StringCache.GetString476(),
            pairSymbols.Count, string.Join(StringCache.GetString477(), pairSymbols));

        // All symbols are queried concurrently, because ToArray starts every task before WhenAll.
        // If any symbol's query throws, awaiting WhenAll rethrows and no partial list is returned.
        var tasks = pairSymbols
            .Select(s => LoadOrdersForSymbol(s, credentials, cancellationToken))
            .ToArray();
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Results are flattened in the order of the stored symbol list, not in completion order,
        // because WhenAll returns results in task order.
        var all = new List<ActiveOrder>();
        foreach (var r in results)
        {
            all.AddRange(r);
        }

        Logger.LogInformation(
            StringCache.GetString478(),
            all.Count);

        return all;
    }

    /// <summary>
    /// Awaits the regular query first and the plan query second, so if the regular query fails, the
    /// plan query is never sent for that symbol. Regular orders come before trigger orders in the
    /// list; for example, 2 pending orders and 1 plan order give a list of 3, logged as 3, 2 and 1.
    /// </summary>
    private async Task<IReadOnlyList<ActiveOrder>> LoadOrdersForSymbol(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        var orders = new List<ActiveOrder>();
        var pendingOrders = await LoadPendingOrders(symbol, credentials, cancellationToken)
            .ConfigureAwait(false);
        orders.AddRange(pendingOrders);
        var planOrders = await LoadPlanOrders(symbol, credentials, cancellationToken)
            .ConfigureAwait(false);
        orders.AddRange(planOrders);

        Logger.LogInformation(
            StringCache.GetString472(),
            symbol, orders.Count, pendingOrders.Count, planOrders.Count);

        return orders;
    }

    /// <summary>
    /// 일반 미체결 주문 조회.
    /// <paramref name="symbol"/> 이 있으면 query 로 전달한다.
    /// </summary>
    private async Task<List<ActiveOrder>> LoadPendingOrders(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Any failure, including cancellation, is logged and rethrown, so a failed query is never
        // mistaken for having no open orders.
        try
        {
            // The symbol is appended to the StringCache.GetText365 prefix; an empty symbol sends
            // no query string at all.
            var queryString = string.IsNullOrEmpty(symbol)
                ? string.Empty
                : StringCache.GetText365() + symbol;

            var response = await GetSigned<List<BitgetOpenOrderDto>>(
                StringCache.GetString481(),
                queryString,
                credentials,
                cancellationToken)
                .ConfigureAwait(false);

            // A response with no data is treated as an empty list rather than as an error.
            var raw = response.Data ?? new List<BitgetOpenOrderDto>();
            var result = new List<ActiveOrder>(raw.Count);
            foreach (var dto in raw)
            {
                // Records that the mapper rejects are skipped silently, so the result can be
                // shorter than the raw list.
                var order = MapPendingOrderDto(dto);
                if (order is not null)
                {
                    result.Add(order.Value);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                StringCache.GetString482());
            throw;
        }
    }

    /// <summary>
    /// trigger(plan) 주문 조회.
    /// 응답 `{ orderList: [...], nextFlag, idLessThan }`.
    /// </summary>
    private async Task<List<ActiveOrder>> LoadPlanOrders(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        var currentPlanOrderEndpoint = StringCache.GetString479();

        // Errors are logged and rethrown the same way as for regular orders, so a failed trigger
        // query is never mistaken for having no trigger orders.
        try
        {
            var queryString = string.IsNullOrEmpty(symbol)
                ? string.Empty
                : StringCache.GetText365() + symbol;

            // The plan endpoint wraps its orders in a page object instead of returning a bare
            // list, so the response is deserialized as PlanOrderPage.
            var response = await GetSigned<PlanOrderPage>(
                currentPlanOrderEndpoint,
                queryString,
                credentials,
                cancellationToken)
                .ConfigureAwait(false);

            // A missing data object and a missing orderList both give an empty list. Only the
            // orderList from this single response is mapped.
            var orderList = response.Data?.OrderList
                ?? new List<BitgetPlanOrderDto>();

            var result = new List<ActiveOrder>(orderList.Count);
            foreach (var dto in orderList)
            {
                var order = MapPlanOrderDto(dto);
                if (order is not null)
                {
                    result.Add(order.Value);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                StringCache.GetString480());
            throw;
        }
    }

    /// <summary>
    /// 서버 응답 pending order 레코드를 내부 직렬화 모델로 변환한다.
    /// 필수 필드(symbol/orderId) 누락, 대상 외 상태 또는 파싱 실패 시 null.
    /// </summary>
    private static ActiveOrder? MapPendingOrderDto(BitgetOpenOrderDto dto)
    {
        // Both identifiers are required; a record missing either one is dropped before any
        // parsing.
        if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.OrderId))
        {
            return null;
        }

        var rawStatus = dto.Status ?? string.Empty;
        // Only three raw status values are accepted. Every other status, including an absent one
        // (turned into an empty string), drops the record.
        if (rawStatus != StringCache.GetText25() &&
            rawStatus != StringCache.GetText26() &&
            rawStatus != StringCache.GetText27())
        {
            return null;
        }

        // The order id must parse as a 64-bit integer under invariant culture; a non-numeric or
        // overflowing id drops the record.
        if (!long.TryParse(
            dto.OrderId,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var id))
        {
            return null;
        }

        // Size is the ordered quantity and is mandatory; unlike the price, it has no fallback.
        if (!decimal.TryParse(
            dto.Size,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var original))
        {
            return null;
        }

        if (!decimal.TryParse(
            dto.PriceAvg,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var price))
        {
            // 평균가 파싱 실패 시 지정가 사용, 그것도 실패하면 0.
            decimal.TryParse(
                dto.Price,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out price);
        }

        // A missing or unrecognised side defaults to Buy instead of dropping the record.
        var side = (dto.Side ?? string.Empty) switch
        {
            var value when value == StringCache.GetText21() => OrderSide.Buy,
            var value when value == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // The filled quantity comes from BaseVolume and stays zero when that field is missing or
        // cannot be parsed.
        decimal filledGross = 0m;
        if (decimal.TryParse(
            dto.BaseVolume,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var baseVol))
        {
            filledGross = baseVol;
        }

        // Remaining is clamped at zero: Size 1.5 with BaseVolume 0.4 gives 1.1, while BaseVolume 2
        // gives 0 instead of -0.5.
        var remaining = Math.Max(0m, original - filledGross);

        // Only the third accepted status value marks the order PartiallyFilled; the other two
        // accepted values both map to New.
        var status = rawStatus == StringCache.GetText27()
            ? OrderStatus.PartiallyFilled
            : OrderStatus.New;

        // CTime is read as epoch milliseconds. If it is missing or not an integer, the time of
        // mapping is used instead, so that value differs from one load to the next.
        var createdAt = DateTimeOffset.UtcNow;
        if (long.TryParse(dto.CTime, out var createMs))
        {
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(createMs);
        }

        // Original carries the price chosen above, Quantity carries the full Size and Remaining
        // carries the unfilled part; Venue and Notional are left null.
        return new ActiveOrder(
            Id: id,
            ClientOrderId: dto.ClientOid ?? string.Empty,
            Symbol: dto.Symbol,
            Exchange: StringCache.GetText2(),
            Market: MarketType.Spot,
            Original: price,
            Remaining: remaining,
            Quantity: original,
            Side: side,
            Status: status,
            Venue: null,
            CreatedAt: createdAt,
            Notional: null,
            Kind: ActiveOrderKind.Regular);
    }

    /// <summary>
    /// 서버 응답 plan(trigger) order 레코드를 내부 직렬화 모델로 변환한다.
    /// 주문 유형은 clientOid 앞 두 글자로 판별한다.
    /// </summary>
    private static ActiveOrder? MapPlanOrderDto(BitgetPlanOrderDto dto)
    {
        if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.OrderId))
        {
            return null;
        }

        var rawStatus = dto.Status ?? string.Empty;
        // Plan records are kept only for a single status value, which is the first of the values
        // accepted for pending orders.
        if (rawStatus != StringCache.GetText25())
        {
            return null;
        }

        if (!long.TryParse(
            dto.OrderId,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var id))
        {
            return null;
        }

        // A trigger price is required; a record without a parsable one is dropped.
        if (!decimal.TryParse(
            dto.TriggerPrice,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var triggerPrice))
        {
            return null;
        }

        if (!decimal.TryParse(
            dto.Size,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var size))
        {
            return null;
        }

        var side = (dto.Side ?? string.Empty) switch
        {
            var value when value == StringCache.GetText21() => OrderSide.Buy,
            var value when value == StringCache.GetText22() => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        var createdAt = DateTimeOffset.UtcNow;
        if (long.TryParse(dto.CTime, out var createMs))
        {
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(createMs);
        }

        var kind = TryClassifyPlanKindFromClientOid(dto.ClientOid);

        // No fill is tracked for trigger orders, so Remaining and Quantity both hold the full size
        // and Status is always New; Original holds the trigger price.
        return new ActiveOrder(
            Id: id,
            ClientOrderId: dto.ClientOid ?? string.Empty,
            Symbol: dto.Symbol,
            Exchange: StringCache.GetText2(),
            Market: MarketType.Spot,
            Original: triggerPrice,
            Remaining: size,
            Quantity: size,
            Side: side,
            Status: OrderStatus.New,
            Venue: null,
            CreatedAt: createdAt,
            Notional: null,
            Kind: kind);
    }

    /// <summary>
    /// Plan 주문 유형 판별 (clientOid 앞 두 글자):
    /// StopLoss / TakeProfit 로 판별되지 않으면 ActiveOrderKind.PendingStop.
    /// </summary>
    private static ActiveOrderKind TryClassifyPlanKindFromClientOid(string? clientOid)
    {
        // Client ids shorter than two characters cannot carry a prefix and count as PendingStop.
        if (string.IsNullOrEmpty(clientOid) || clientOid.Length < 2)
        {
            return ActiveOrderKind.PendingStop;
        }

        // The first two characters decide the kind; the first recognised prefix maps to PendingStop, the
        // same as an unknown prefix.
        var prefix = clientOid[..2];
        // For example, a client id whose first two characters equal StringCache.GetText224 gives
        // StopLoss, whatever follows those two characters.
        return prefix switch
        {
            var value when value == StringCache.GetText223() => ActiveOrderKind.PendingStop,
            var value when value == StringCache.GetText224() => ActiveOrderKind.StopLoss,
            var value when value == StringCache.GetText225() => ActiveOrderKind.TakeProfit,
            _ => ActiveOrderKind.PendingStop
        };
    }

    /// <summary>
    /// Shape of the data object returned by the plan endpoint. Property names are bound explicitly
    /// so that deserialization matches the camelCase JSON fields.
    /// </summary>
    private sealed class PlanOrderPage
    {
        [JsonPropertyName("orderList")]
        public List<BitgetPlanOrderDto>? OrderList { get; set; }

        [JsonPropertyName("nextFlag")]
        public bool NextFlag { get; set; }

        [JsonPropertyName("idLessThan")]
        public string? IdLessThan { get; set; }
    }
}

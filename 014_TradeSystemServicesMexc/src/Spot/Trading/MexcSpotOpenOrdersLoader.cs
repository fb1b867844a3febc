/*
 * Fetches the account's open spot orders through a signed request to /api/v3/openOrders and turns
 * each returned record into an ActiveOrder. LoadOpenOrders looks up stored credentials, calls the
 * signed GET helper from the base class, then passes each record through MapToDomain and keeps
 * only the ones it accepts. Missing credentials and any thrown exception both end in a logged
 * message and an empty list, so an empty result comes back both when there are no orders and when
 * loading fails.
 */
using System.Globalization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Spot.Trading.Dto;

namespace TradeSystem.Services.Mexc.Spot.Trading;

public sealed class MexcSpotOpenOrdersLoader : BaseMexcSpotSignedHttpService, IOpenOrdersLoader
{
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel { get; } = "Spot";
    public TradeSystem.Core.Common.MarketType MarketType { get; } = TradeSystem.Core.Common.MarketType.Spot;

    public MexcSpotOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<MexcSpotOpenOrdersLoader> logger,
        IServerTimeSynchronizer? timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("Loading open orders from MEXC spot. Symbol: {Symbol}",
            symbol ?? "all");

        try
        {
            // The same StringTable key is later written as exchangeId on every mapped order.
            var credentials = await _credentialStorage.Get(StringTable.GetString1()).ConfigureAwait(false);
            if (credentials is null)
            {
                Logger.LogWarning("No credentials found for MEXC exchange");
                return Array.Empty<ActiveOrder>();
            }

            // With no symbol the query string is empty, so the request carries no symbol filter.
            var queryString = string.IsNullOrEmpty(symbol)
                ? ""
                : $"symbol={symbol}";

            var dtos = await GetSigned<List<MexcSpotOpenOrderDto>>(
                "/api/v3/openOrders",
                queryString,
                credentials,
                cancellationToken).ConfigureAwait(false);

            // Sized to the record count, though the final list can be shorter when records are
            // skipped.
            var orders = new List<ActiveOrder>(dtos.Count);
            foreach (var dto in dtos)
            {
                var order = MapToDomain(dto);
                if (order is not null)
                    orders.Add(order.Value);
            }

            Logger.LogInformation("Loaded {Count} open orders from MEXC spot", orders.Count);
            return orders;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load open orders from MEXC spot");
            return Array.Empty<ActiveOrder>();
        }
    }

    private static ActiveOrder? MapToDomain(MexcSpotOpenOrderDto dto)
    {
        // Records without a symbol or order id yield null, and the loop in LoadOpenOrders drops
        // them.
        if (string.IsNullOrEmpty(dto.Symbol) || string.IsNullOrEmpty(dto.OrderId))
        {
            return null;
        }

        var orderIdLong = MexcIdConverter.ParseOrderId(dto.OrderId);
        // Runs for every record that passes the check above, before any quantity is parsed.
        MexcSpotOrderExecutionService.RegisterOrderId(dto.OrderId);

        // Missing or unparseable numbers become 0 instead of failing the whole load. For example,
        // OrigQty "10" and ExecutedQty "2.5" give a remaining quantity of 7.5, and if ExecutedQty
        // fails to parse, the remaining quantity equals the original.
        var price = decimal.TryParse(dto.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0m;
        var vol = decimal.TryParse(dto.OrigQty, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        var dealVol = decimal.TryParse(dto.ExecutedQty, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv) ? dv : 0m;
        var leftVol = vol - dealVol;

        // Matching ignores case, and a null or unknown side falls back to Buy.
        var side = (dto.Side ?? "BUY").ToUpperInvariant() switch
        {
            "BUY" => OrderSide.Buy,
            "SELL" => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // Every status other than PARTIALLY_FILLED, including unknown ones, maps to New.
        var status = (dto.Status ?? "NEW").ToUpperInvariant() switch
        {
            "NEW" => OrderStatus.New,
            "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
            _ => OrderStatus.New
        };

        // A zero or negative timestamp falls back to the current time, so createdAt changes
        // between loads for such records.
        var created = dto.Time > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(dto.Time)
            : DateTimeOffset.UtcNow;

        return new ActiveOrder(
            orderId: orderIdLong,
            clientOrderId: dto.ClientOrderId ?? string.Empty,
            symbol: dto.Symbol!,
            exchangeId: StringTable.GetString1(),
            marketType: TradeSystem.Core.Common.MarketType.Spot,
            price: price,
            remainingQuantity: leftVol,
            originalQuantity: vol,
            side: side,
            status: status,
            sourceWindowId: null,
            createdAt: created,
            intendedQuoteAmount: null);
    }
}

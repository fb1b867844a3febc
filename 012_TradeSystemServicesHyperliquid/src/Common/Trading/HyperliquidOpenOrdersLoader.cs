/*
 * Rebuilds the local list of open orders for one market type from the Hyperliquid account named in
 * the stored credentials. Missing or invalid credentials give an empty list and no exchange calls.
 * Otherwise it refreshes the instrument catalog, fetches every open order of the wallet, and keeps
 * those of this market and of the optional symbol. For each kept order it works out the kind, the
 * price and the status, records the order's metadata with the user-data stream, and builds an
 * ActiveOrder. Any failure after the credential check is logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>
/// Загрузчик открытых ордеров Hyperliquid для одного рынка (perp или spot) — для восстановления списка локальных ордеров
/// при запуске: лимитные ордера и триггерные (в том числе защитные reduce-only / position TP/SL).
/// </summary>
public sealed class HyperliquidOpenOrdersLoader : IOpenOrdersLoader
{
    private readonly HyperliquidUserInfoClient _info;
    private readonly HyperliquidUserDataStreamService _userData;
    private readonly ICredentialStorage _credentialStorage;
    private readonly MarketType _marketType;
    private readonly ILogger<HyperliquidOpenOrdersLoader> _logger;

    public MarketType MarketType => _marketType;

    public HyperliquidOpenOrdersLoader(
        HyperliquidUserInfoClient info,
        HyperliquidUserDataStreamService userData,
        ICredentialStorage credentialStorage,
        MarketType marketType,
        ILogger<HyperliquidOpenOrdersLoader> logger)
    {
        _info = info;
        _userData = userData;
        _credentialStorage = credentialStorage;
        _marketType = marketType;
        _logger = logger;
    }

    private string Tag => $"[Service] [Hyperliquid] [{HyperliquidCatalog.Label(_marketType)}] [OpenOrders]";

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        // Credentials are looked up under the key "Hyperliquid"; an entry of another type or one
        // that is not valid counts as absent.
        var creds = await _credentialStorage.Get("Hyperliquid").ConfigureAwait(false);
        if (creds is not HyperliquidCredentials hl || !hl.IsValid)
        {
            _logger.LogDebug(Tag + " Учётные данные не найдены — загрузка пропущена");
            return Array.Empty<ActiveOrder>();
        }

        try
        {
            // Каталог инструментов нужен для разрешения символов.
            await _info.Catalog.GetAsync(_marketType, cancellationToken).ConfigureAwait(false);

            // The request returns the whole account across markets, so filtering is done locally
            // below, and open.Count in the final log is the account-wide total.
            var open = await _info.FrontendOpenOrdersAsync(hl.WalletAddress, cancellationToken).ConfigureAwait(false);
            var result = new List<ActiveOrder>();
            foreach (var o in open)
            {
                if (HyperliquidUserInfoClient.MarketTypeOf(o.Coin) != _marketType)
                {
                    continue; // ордер другого рынка
                }

                var internalSymbol = _info.TrySymbol(o.Coin);
                // A null symbol keeps every order of this market. Otherwise the match ignores
                // case, and orders whose coin cannot be resolved are always skipped.
                if (internalSymbol is null || (symbol is not null && !string.Equals(internalSymbol, symbol, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var id = HyperliquidOrderIds.FromCloid(o.Cloid);
                // A kind decoded from the client order id prefix takes precedence; the exchange
                // flags are used only when no prefix is recognised.
                ActiveOrderKind kind = HyperliquidOrderIds.KindFromPrefix(id) ?? KindFromFields(o);

                // Триггерные ордера с заданным TriggerPx берут цену из него; остальные — из LimitPx.
                var price = o.IsTrigger && o.TriggerPx > 0 ? o.TriggerPx : o.LimitPx;
                // Example: a trigger order with TriggerPx 0 and LimitPx 0 ends up with no usable
                // price and is skipped with a warning rather than added.
                if (price <= 0)
                {
                    _logger.LogWarning(Tag + " Ордер без цены пропущен: oid={Oid} {Coin}", o.Oid, o.Coin);
                    continue;
                }

                // Запоминаем метаданные ордера для пользовательского потока.
                _userData.RememberOrder(o.Oid, HyperliquidUserDataStreamService.MetaFromOpenOrder(o, id));

                // Status is PartiallyFilled only when 0 < Sz < OrigSz, for example OrigSz 1.0 and
                // Sz 0.4; an OrigSz of 0 makes Sz the original quantity, and a non-positive
                // Timestamp leaves createdAt null.
                result.Add(new ActiveOrder(
                    orderId: o.Oid,
                    clientOrderId: id,
                    symbol: internalSymbol,
                    exchangeId: "Hyperliquid",
                    marketType: _marketType,
                    price: price,
                    remainingQuantity: o.Sz,
                    originalQuantity: o.OrigSz > 0 ? o.OrigSz : o.Sz,
                    side: o.Side,
                    status: o.OrigSz > o.Sz && o.Sz > 0 ? OrderStatus.PartiallyFilled : OrderStatus.New,
                    sourceWindowId: null,
                    createdAt: o.Timestamp > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(o.Timestamp) : null,
                    kind: kind));
            }

            _logger.LogInformation(Tag + " Загружено {Count} ордеров (всего по аккаунту {Total})", result.Count, open.Count);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller. Any other failure is logged and rethrown, so
            // no empty list is taken for the complete set.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, Tag + " Ошибка загрузки открытых ордеров");
            throw;
        }
    }

    /// <summary>Тип ордера по биржевым полям (когда префикс идентификатора не распознан).</summary>
    public static ActiveOrderKind KindFromFields(HyperliquidOpenOrder o)
    {
        // Plain (non-trigger) orders are always Regular, whatever their reduce-only flag.
        if (!o.IsTrigger)
        {
            return ActiveOrderKind.Regular;
        }

        // A reduce-only or position TP/SL trigger is a TakeProfit or a StopLoss depending on
        // IsTakeProfit; any other trigger order is returned as PendingStop.
        if (o.IsPositionTpsl || o.ReduceOnly)
        {
            return o.IsTakeProfit ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss;
        }

        return ActiveOrderKind.PendingStop;
    }
}

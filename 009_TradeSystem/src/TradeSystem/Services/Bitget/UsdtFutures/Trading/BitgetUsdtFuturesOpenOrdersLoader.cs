/*
 * Collects every open order of a Bitget USDT-M futures account, optionally for one symbol, into a
 * single list of ActiveOrder values. LoadOpenOrders reads credentials from storage and then makes
 * three signed GET requests through the base class's GetSigned: one for regular orders and two for
 * plan orders, each with a different plan type. Each response entry goes through a mapper that
 * returns null for entries that fail validation or parsing, so those entries are skipped and the
 * rest are kept. A failed request is logged and the exception is rethrown, so an error never turns
 * into an empty result.
 */
using System.Globalization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading;

/// <summary>
/// Отдаёт все активные заявки аккаунта USDT‑M фьючерсов Bitget одним вызовом: обычные
/// лимитные ордера и plan-ордера двух типов (три подписанных REST-запроса).
///
/// Тип заявки plan-ордера определяется по двухсимвольному префиксу <c>clientOid</c>,
/// а при его отсутствии — по <c>planType</c>. Обычные ордера всегда
/// <see cref="ActiveOrderKind.Regular"/>.
/// </summary>
public sealed class BitgetUsdtFuturesOpenOrdersLoader : BitgetAuthenticatedHttpService, IOpenOrdersLoader
{
  private const string ProductType = "USDT-FUTURES";

  /// <summary>
  /// Read once per LoadOpenOrders call; nothing from it is cached between calls.
  /// </summary>
  private readonly ICredentialStorage _credentialStorage;

  protected override string MarketTypeLabel => StringCache.GetText219();

  public MarketType MarketType => MarketType.Futures;

  public BitgetUsdtFuturesOpenOrdersLoader(
    HttpClient httpClient,
    ICredentialStorage credentialStorage,
    ILogger<BitgetUsdtFuturesOpenOrdersLoader> logger,
    IServerTimeSynchronizer timeSynchronizer)
    : base(httpClient, logger, timeSynchronizer)
  {
    _credentialStorage = credentialStorage;
  }

  /// <summary>
  /// Возвращает агрегированный список активных заявок: обычные + plan-ордера. Если
  /// <paramref name="symbol"/> задан — запросы идут с параметром symbol; иначе — без symbol,
  /// по всем символам.
  /// </summary>
  public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
    string? symbol = null,
    CancellationToken cancellationToken = default)
  {
    Logger.LogInformation(
      StringCache.GetString381(),
      symbol ?? StringCache.GetText354());

    // The same key is written into every mapped ActiveOrder as its fourth constructor argument.
    var credentials = await _credentialStorage
      .Get(StringCache.GetText2());

    // Missing or invalid credentials return an empty list before any request is sent. This is the
    // only failure path that ends in an empty result instead of an exception.
    if (credentials is null || !credentials.IsValid)
    {
      Logger.LogWarning(StringCache.GetString382());
      return Array.Empty<ActiveOrder>();
    }

    // The three requests run one after another. A failed part is logged and rethrown, so a failed
    // query is never mistaken for having no open orders.
    var pendingOrders = await FetchPendingOrders(symbol, credentials, cancellationToken);
    var planOrders = await FetchPlanOrders(symbol, StringCache.GetText44(), credentials, cancellationToken);
    var secondaryPlanOrders = await FetchPlanOrders(symbol, StringCache.GetString383(), credentials, cancellationToken);

    // The capacity is the sum of the three counts. The order in the list is fixed: regular orders
    // first, then the first plan type, then the second.
    var result = new List<ActiveOrder>(pendingOrders.Count + planOrders.Count + secondaryPlanOrders.Count);
    result.AddRange(pendingOrders);
    result.AddRange(planOrders);
    result.AddRange(secondaryPlanOrders);

    Logger.LogInformation(
      StringCache.GetString384(),
      result.Count,
      pendingOrders.Count,
      planOrders.Count,
      secondaryPlanOrders.Count);

    return result;
  }

  /// <summary>
  /// Запрашивает обычные ордера и мапит в <see cref="ActiveOrder"/>. Ошибки логирует и
  /// пробрасывает дальше — сбой запроса не выдаётся за отсутствие открытых заявок.
  /// </summary>
  private async Task<List<ActiveOrder>> FetchPendingOrders(
    string? symbol,
    ExchangeCredentials credentials,
    CancellationToken cancellationToken)
  {
    // With no symbol, a separate query without the symbol parameter is used. Otherwise the symbol
    // is appended to the end of the query prefix.
    var query = string.IsNullOrEmpty(symbol)
      ? StringCache.GetString390()
      : StringCache.GetString389() + symbol;

    try
    {
      var response = await GetSigned<BitgetUsdtFuturesPendingOrdersResponse>(
        StringCache.GetString391(),
        query,
        credentials,
        cancellationToken);

      // A null Data or EntrustedList is treated as "no orders" and gives an empty list, which is
      // not the same as a request failure.
      var orders = response.Data?.EntrustedList ?? new List<BitgetUsdtFuturesOpenOrderDto>();
      var mapped = new List<ActiveOrder>(orders.Count);
      foreach (var order in orders)
      {
        // An entry that cannot be mapped is skipped and does not affect the other entries.
        var active = TryMapPendingOrder(order);
        if (active.HasValue)
          mapped.Add(active.Value);
      }

      return mapped;
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, StringCache.GetString392());
      throw;
    }
  }

  /// <summary>
  /// Запрашивает plan-ордера заданного <paramref name="planType"/> и мапит в
  /// <see cref="ActiveOrder"/>. Ошибки логирует и пробрасывает дальше — сбой запроса не
  /// выдаётся за отсутствие открытых заявок.
  /// </summary>
  private async Task<List<ActiveOrder>> FetchPlanOrders(
    string? symbol,
    string planType,
    ExchangeCredentials credentials,
    CancellationToken cancellationToken)
  {
    // The query always carries planType. The symbol is added only when one is given.
    var query = !string.IsNullOrEmpty(symbol)
      ? $"{StringCache.GetText356()}{StringCache.GetText42()}{StringCache.GetString385()}{planType}{StringCache.GetText357()}{symbol}"
      : StringCache.GetString386() + planType;

    try
    {
      var response = await GetSigned<BitgetUsdtFuturesPlanOrdersPage>(
        StringCache.GetString387(),
        query,
        credentials,
        cancellationToken);

      var orders = response.Data?.EntrustedList ?? new List<BitgetUsdtFuturesPlanOrderDto>();
      var mapped = new List<ActiveOrder>(orders.Count);
      foreach (var order in orders)
      {
        // The requested planType is passed as a fallback for entries whose own PlanType is empty.
        var active = TryMapPlanOrder(order, planType);
        if (active.HasValue)
          mapped.Add(active.Value);
      }

      return mapped;
    }
    catch (Exception ex)
    {
      Logger.LogError(ex, StringCache.GetString388(), planType);
      throw;
    }
  }

  /// <summary>
  /// Maps one regular order and returns null when the symbol or id is missing, the status is not
  /// one of three accepted values, or the id, price or size does not parse.
  /// </summary>
  private static ActiveOrder? TryMapPendingOrder(BitgetUsdtFuturesOpenOrderDto order)
  {
    if (string.IsNullOrEmpty(order.Symbol) || string.IsNullOrEmpty(order.OrderId))
      return null;

    var status = order.Status ?? string.Empty;
    if (status != StringCache.GetText25()
      && status != StringCache.GetText26()
      && status != StringCache.GetText27())
    {
      return null;
    }

    // The id must parse as a 64-bit integer. Non-numeric ids drop the order.
    if (!long.TryParse(order.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
      return null;

    // NumberStyles.Any with the invariant culture accepts a dot decimal, thousands separators and
    // exponents, for example "1.5" or "1e3".
    if (!decimal.TryParse(order.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
      return null;

    if (!decimal.TryParse(order.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out var size))
      return null;

    // The return value is ignored. If BaseVolume is missing or cannot be parsed, filledBase stays
    // 0 and remaining equals size.
    decimal.TryParse(order.BaseVolume, NumberStyles.Any, CultureInfo.InvariantCulture, out var filledBase);
    // Example: size 5 with a filled amount of 2 gives a remaining of 3. A filled amount of 6 would
    // give -1, which is clamped to 0.
    var remaining = Math.Max(0m, size - filledBase);

    // A missing or unrecognised side maps to Buy.
    var side = (order.Side ?? string.Empty) switch
    {
      var value when value == StringCache.GetText21() => OrderSide.Buy,
      var value when value == StringCache.GetText22() => OrderSide.Sell,
      _ => OrderSide.Buy,
    };

    // Only the third accepted status value maps to PartiallyFilled. The other two map to New.
    var statusEnum = status == StringCache.GetText27()
      ? OrderStatus.PartiallyFilled
      : OrderStatus.New;

    // cTime is read as Unix milliseconds. If it is missing or not numeric, the current UTC time is
    // used instead.
    var updateTime = DateTimeOffset.UtcNow;
    if (long.TryParse(order.CTime, out var ctimeMs))
    {
      updateTime = DateTimeOffset.FromUnixTimeMilliseconds(ctimeMs);
    }

    return new ActiveOrder(
      orderId,
      order.ClientOid ?? string.Empty,
      order.Symbol,
      StringCache.GetText2(),
      MarketType.Futures,
      price,
      remaining,
      size,
      side,
      statusEnum,
      null,
      updateTime,
      null,
      ActiveOrderKind.Regular);
  }

  /// <summary>
  /// Maps one plan order. It applies the same symbol, id and size checks as regular orders, but
  /// accepts only a single planStatus value and uses the trigger price as the price.
  /// </summary>
  private static ActiveOrder? TryMapPlanOrder(BitgetUsdtFuturesPlanOrderDto order, string defaultPlanType)
  {
    if (string.IsNullOrEmpty(order.Symbol) || string.IsNullOrEmpty(order.OrderId))
      return null;

    // This is the same value that TryMapPendingOrder accepts as its first status.
    if ((order.PlanStatus ?? string.Empty) != StringCache.GetText25())
      return null;

    if (!long.TryParse(order.OrderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
      return null;

    if (!decimal.TryParse(order.TriggerPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
      return null;

    if (!decimal.TryParse(order.Size, NumberStyles.Any, CultureInfo.InvariantCulture, out var size))
      return null;

    var side = (order.Side ?? string.Empty) switch
    {
      var value when value == StringCache.GetText21() => OrderSide.Buy,
      var value when value == StringCache.GetText22() => OrderSide.Sell,
      _ => OrderSide.Buy,
    };

    var updateTime = DateTimeOffset.UtcNow;
    if (long.TryParse(order.CTime, out var ctimeMs))
    {
      updateTime = DateTimeOffset.FromUnixTimeMilliseconds(ctimeMs);
    }

    // A PlanType in the response takes precedence over the plan type that was requested.
    var planType = !string.IsNullOrEmpty(order.PlanType) ? order.PlanType : defaultPlanType;
    var kind = ResolveKindFromClientOidWithPlanType(order.ClientOid, planType);

    // A plan order has not been filled yet, so both the remaining quantity and the total quantity
    // are the full size, and the status is always New.
    return new ActiveOrder(
      orderId,
      order.ClientOid ?? string.Empty,
      order.Symbol,
      StringCache.GetText2(),
      MarketType.Futures,
      price,
      size,
      size,
      side,
      OrderStatus.New,
      null,
      updateTime,
      null,
      kind);
  }

  /// <summary>
  /// Определяет тип plan-ордера: сначала по двухсимвольному префиксу <c>clientOid</c>,
  /// при его отсутствии — по planType.
  /// </summary>
  private static ActiveOrderKind ResolveKindFromClientOidWithPlanType(string? clientOid, string planType)
  {
    // A clientOid shorter than two characters skips the prefix check and goes straight to the
    // planType mapping.
    if (!string.IsNullOrEmpty(clientOid) && clientOid.Length >= 2)
    {
      var prefix = clientOid.Substring(0, 2);
      var byPrefix = prefix switch
      {
        _ when prefix == StringCache.GetText223() => ActiveOrderKind.PendingStop,
        _ when prefix == StringCache.GetText224() => ActiveOrderKind.StopLoss,
        _ when prefix == StringCache.GetText225() => ActiveOrderKind.TakeProfit,
        _ => (ActiveOrderKind?)null,
      };

      // A prefix that matches none of the three known values falls through to the planType
      // mapping.
      if (byPrefix.HasValue)
        return byPrefix.Value;
    }

    // Any planType not matched here, including an empty one, is treated as PendingStop.
    return planType switch
    {
      _ when planType == StringCache.GetText226() => ActiveOrderKind.StopLoss,
      _ when planType == StringCache.GetText227() => ActiveOrderKind.TakeProfit,
      _ when planType == StringCache.GetText228() => ActiveOrderKind.StopLoss,
      _ when planType == StringCache.GetText229() => ActiveOrderKind.TakeProfit,
      _ when planType == StringCache.GetText230() => ActiveOrderKind.StopLoss,
      _ => ActiveOrderKind.PendingStop,
    };
  }
}

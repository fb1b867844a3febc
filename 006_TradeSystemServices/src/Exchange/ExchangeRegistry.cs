/*
 * Indexes exchanges by the pair of exchange id and market type, and rejects a duplicate pair with
 * InvalidOperationException at construction. It also keeps, per exchange id, the market types in
 * registration order. GetExchange matches the id with exact case, while GetSupportedMarketTypes
 * ignores case.
 */
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class ExchangeRegistry : IExchangeRegistry
{
    private readonly Dictionary<(string ExchangeId, MarketType MarketType), IExchange> _exchanges;
    private readonly List<string> _supportedExchangeIds;
    private readonly Dictionary<string, List<MarketType>> _supportedMarketTypes;

    /// <summary>
    /// The cast picks the IEnumerable overload, so the params form delegates instead of calling
    /// itself.
    /// </summary>
    public ExchangeRegistry(params IExchange[] exchanges)
        : this((IEnumerable<IExchange>)exchanges)
    {
    }

    public ExchangeRegistry(IEnumerable<IExchange> exchanges)
    {
        _exchanges = new Dictionary<(string, MarketType), IExchange>();
        _supportedMarketTypes = new Dictionary<string, List<MarketType>>(StringComparer.OrdinalIgnoreCase);

        foreach (var exchange in exchanges)
        {
            var key = (exchange.ExchangeId, exchange.MarketType);

            if (_exchanges.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    $"Биржа с идентификатором '{exchange.ExchangeId}' для типа рынка '{exchange.MarketType}' уже зарегистрирована.");
            }

            _exchanges[key] = exchange;

            // The first exchange seen for an id creates its list; later market types for the same
            // id, even with different case, are appended to it.
            if (!_supportedMarketTypes.TryGetValue(exchange.ExchangeId, out var marketTypes))
            {
                marketTypes = [];
                _supportedMarketTypes[exchange.ExchangeId] = marketTypes;
            }

            marketTypes.Add(exchange.MarketType);
        }

        // The id list is built once after all exchanges are added, and the same list object is
        // returned on every call.
        _supportedExchangeIds = _supportedMarketTypes.Keys.ToList();
    }

    public IExchange? GetExchange(string exchangeId, MarketType marketType)
    {
        _exchanges.TryGetValue((exchangeId, marketType), out var exchange);
        return exchange;
    }

    public IReadOnlyList<string> GetSupportedExchanges()
    {
        return _supportedExchangeIds;
    }

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        return _supportedMarketTypes.TryGetValue(exchangeId, out var marketTypes) ? marketTypes : [];
    }
}

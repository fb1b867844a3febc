/*
 * Fetches a one-off order book snapshot for a futures symbol over REST and converts it into the
 * core snapshot type. GetSnapshot builds a relative depth URL, reads and deserializes the JSON
 * body, then hands the raw bid and ask arrays to ToLevels, which turns each two-number entry into
 * a typed level. The exchange-reported version is carried into the snapshot together with both
 * sides.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using App.Market.Models;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// Провайдер снепшота стакана через MEXC Contract REST.
/// <para>
/// Endpoint: <c>GET https://contract.mexc.com/api/v1/contract/depth/{SYMBOL}</c>.
/// В ответе поля <c>bids</c>/<c>asks</c> нативно массивы <c>[price, vol]</c> без имён,
/// поэтому парсим через <c>List&lt;List&lt;decimal&gt;&gt;</c>.
/// </para>
/// </summary>
public sealed class MexcFuturesOrderBookSnapshotProvider : IOrderBookSnapshotProvider
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcFuturesOrderBookSnapshotProvider> _logger;

    public MexcFuturesOrderBookSnapshotProvider(
        HttpClient httpClient,
        ILogger<MexcFuturesOrderBookSnapshotProvider> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<OrderBookSnapshot> GetSnapshot(Symbol symbol, OrderBookDepth depth, CancellationToken cancellationToken)
    {
        // The path is relative, so the injected HttpClient needs a base address it can extend;
        // depth.Value becomes the limit query parameter.
        string url = $"contract/depth/{symbol.Value}?limit={depth.Value}";
        _logger.LogInformation(
            "[MEXC Futures][REST] Запрос снепшота стакана для {Symbol}",
            symbol.Value);

        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            OrderBookResponse? parsed = System.Text.Json.JsonSerializer.Deserialize<OrderBookResponse>(body);
            // A missing body or a missing data object is treated as a failure rather than as an
            // empty book.
            if (parsed?.Data == null)
            {
                throw new InvalidOperationException("[MEXC Futures][REST] Пустой ответ от /contract/depth/{symbol}");
            }

            List<OrderBookLevel> bids = ToLevels(parsed.Data.Bids);
            List<OrderBookLevel> asks = ToLevels(parsed.Data.Asks);
            OrderBookSnapshot snapshot = new(parsed.Data.Version, bids, asks);

            _logger.LogInformation(
                "[MEXC Futures][REST] Снепшот стакана {Symbol} получен: version={Version}, bids={BidsCount}, asks={AsksCount}",
                symbol.Value, parsed.Data.Version, bids.Count, asks.Count);
            return snapshot;
        }
        catch (Exception exception) when (exception is not InvalidOperationException)
        {
            // Transport, HTTP status and JSON errors are logged here and rethrown;
            // InvalidOperationException, including the empty-response case above, is excluded by
            // the filter and propagates without this log entry.
            _logger.LogError(exception, "[MEXC Futures][REST] Не удалось получить снепшот стакана {Symbol}", symbol.Value);
            throw;
        }
    }

    /// <summary>
    /// Конвертирует сырые массивы <c>[price, vol]</c> в типизированные уровни.
    /// Прочие элементы массивов игнорируются.
    /// </summary>
    private static List<OrderBookLevel> ToLevels(List<List<decimal>>? levels)
    {
        // A null side yields an empty list, so a snapshot still builds when one side is absent.
        if (levels == null)
        {
            return new List<OrderBookLevel>();
        }

        List<OrderBookLevel> result = new(levels.Count);
        foreach (List<decimal> entry in levels)
        {
            // Entries with fewer than two numbers are skipped and anything past the second is
            // ignored: [[65000.5, 12], [64999]] yields a single level with price 65000.5 and
            // quantity 12.
            if (entry.Count < 2)
            {
                continue;
            }
            result.Add(new OrderBookLevel(new Price(entry[0]), new Quantity(entry[1])));
        }
        return result;
    }
}

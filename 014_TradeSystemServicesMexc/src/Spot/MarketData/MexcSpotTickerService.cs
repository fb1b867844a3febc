/*
 * Downloads ticker statistics for every spot symbol in one HTTP request and maps each entry to
 * TickerData. A Stopwatch times the request, and the elapsed milliseconds are logged on both
 * success and failure. A null or empty response gives an empty array with a warning, while
 * transport and JSON errors are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Market.Models;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Mexc.Spot.MarketData
{
    public sealed class MexcSpotTickerService : ITickerService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<MexcSpotTickerService> _logger;
        public string ExchangeId => StringTable.GetString1();
        public MarketType MarketType => MarketType.Spot;
        public MexcSpotTickerService(HttpClient httpClient, ILogger<MexcSpotTickerService> logger) { _httpClient = httpClient; _logger = logger; }
        public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default)
        {
            // The URL is a fixed string-table value with no per-symbol parameters, so one call
            // covers all symbols.
            var url = StringTable.GetString477(); _logger.LogInformation(StringTable.GetString476()); var sw = Stopwatch.StartNew();
            try
            { using var response = await _httpClient.GetAsync(url, cancellationToken); response.EnsureSuccessStatusCode(); var json = await response.Content.ReadAsStringAsync(cancellationToken);
                // An empty payload is treated as "no tickers" rather than an error.
                var items = JsonSerializer.Deserialize<TickerStatistics[]>(json); if (items == null || items.Length == 0) { _logger.LogWarning(StringTable.GetString478()); return Array.Empty<TickerData>(); }
                // Entries that MapToTickerData rejects are skipped, so the logged count can be
                // lower than the number of items received.
                var list = new List<TickerData>(items.Length); foreach (var item in items) { var ticker = MapToTickerData(item); if (ticker != null) { list.Add(ticker); } } sw.Stop(); _logger.LogInformation(StringTable.GetString479(), list.Count, sw.ElapsedMilliseconds); return list;
            }
            catch (Exception ex) { sw.Stop(); _logger.LogError(ex, StringTable.GetString480(), sw.ElapsedMilliseconds); throw; }
        }
        /// <summary>
        /// Rejects an entry only when its symbol is null or empty. Each numeric field is parsed on
        /// its own, and a failed parse leaves that field at 0 instead of dropping the ticker. For
        /// example, LastPrice "abc" gives a lastPrice of 0 while the other fields keep their
        /// values.
        /// </summary>
        private static TickerData? MapToTickerData(TickerStatistics item)
        {
            if (string.IsNullOrEmpty(item.Symbol)) return null;
            // NumberStyles.Any with the invariant culture accepts forms such as "1,234.5" or
            // "1E-5".
            decimal.TryParse(item.LastPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var lastPrice);
            decimal.TryParse(item.PriceChangePercent, NumberStyles.Any, CultureInfo.InvariantCulture, out var priceChangePercent);
            decimal.TryParse(item.QuoteVolume, NumberStyles.Any, CultureInfo.InvariantCulture, out var quoteVolume);
            decimal.TryParse(item.HighPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var highPrice);
            decimal.TryParse(item.LowPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var lowPrice);
            decimal.TryParse(item.BidPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var bidPrice);
            decimal.TryParse(item.AskPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var askPrice);
            // A missing trade count becomes 0 through GetValueOrDefault, and the last argument is
            // a fixed string-table value.
            return new TickerData(item.Symbol, lastPrice, priceChangePercent, item.Count.GetValueOrDefault(), quoteVolume, highPrice, lowPrice, bidPrice, askPrice, StringTable.GetString137());
        }
    }
}

/*
 * Fetches the futures contract list over HTTP and keeps only the contracts with a symbol, state 0
 * and API access. It builds an instrument for each one, with the price and amount precision
 * resolved from the contract's units, and returns them sorted by symbol. Failures are logged and
 * rethrown.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using App.Market.Models;
using App.Strings;
using TradeSystem.Core.Common;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// MEXC 合约交易对服务
/// </summary>
public sealed class MexcFuturesInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcFuturesInstrumentService> _logger;

    public MexcFuturesInstrumentService(
        HttpClient httpClient,
        ILogger<MexcFuturesInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        var path = StringTable.GetString515();
        _logger.LogInformation(StringTable.GetString554(), path);

        try
        {
            using var response = await _httpClient.GetAsync(path, cancellationToken);
            // A non-success status throws here, and the catch below logs it and passes it on.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            var payload = JsonSerializer.Deserialize<ContractListResponse>(content);

            // A body that deserializes to null, or has no data array, gives an empty result rather
            // than an error.
            if (payload?.Data == null)
            {
                _logger.LogWarning(StringTable.GetString555());
                return Array.Empty<Instrument>();
            }

            var instruments = new List<Instrument>();

            foreach (var item in payload.Data)
            {
                // Any state other than 0 excludes the contract, as does a contract whose API
                // access is not allowed.
                if (string.IsNullOrEmpty(item.Symbol) ||
                    item.State != 0 ||
                    !item.ApiAllowed)
                {
                    continue;
                }

                var pricePrecision = PrecisionConverter.ResolveDecimalPlaces(item.PriceUnit);
                var amountPrecision = PrecisionConverter.ResolveDecimalPlaces(item.VolUnit);

                instruments.Add(new Instrument(
                    StringTable.GetString1(),
                    item.Symbol!,
                    MarketType.UsdsFutures,
                    pricePrecision,
                    amountPrecision,
                    item.BaseCoin!,
                    item.QuoteCoin!,
                    item.PreMarket,
                    item.ContractSize));
            }

            // Ordinal comparison gives an order that does not depend on the response order or the
            // current culture.
            instruments.Sort((x, y) => string.Compare(x.Symbol.Value, y.Symbol.Value, StringComparison.Ordinal));

            // Logs the number of instruments kept against the number of contracts received.
            _logger.LogInformation(StringTable.GetString556(), instruments.Count, payload.Data.Count);
            return instruments;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, StringTable.GetString557());
            throw;
        }
    }
}

using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Contract sizes and volume steps of MEXC futures contracts. Volumes on the futures API are counted
/// in contracts; quantity in the base asset = volume × <see cref="ContractSize"/>.
/// </summary>
public sealed record MexcFuturesContractMetadata(decimal ContractSize, decimal MinVol, decimal VolUnit, int MaxLeverage)
{
    /// <summary>What a symbol that is not (yet) loaded gets: one contract is one unit.</summary>
    public static readonly MexcFuturesContractMetadata Default = new(1m, 1m, 1m, 0);
}

/// <summary>
/// Holds <see cref="MexcFuturesContractMetadata"/> per symbol, filled from the public contract list
/// (<c>GET /api/v1/contract/detail</c>) by <see cref="Refresh"/>.
/// </summary>
public sealed class MexcFuturesContractMetadataCache
{
    private const string ContractDetailPath = "/api/v1/contract/detail";

    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcFuturesContractMetadataCache> _logger;
    private readonly ConcurrentDictionary<string, MexcFuturesContractMetadata> _bySymbol = new(StringComparer.OrdinalIgnoreCase);

    public MexcFuturesContractMetadataCache(HttpClient httpClient, ILogger<MexcFuturesContractMetadataCache> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public int Count => _bySymbol.Count;

    public MexcFuturesContractMetadata GetOrDefault(string? symbol)
        => symbol is not null && _bySymbol.TryGetValue(symbol, out var metadata) ? metadata : MexcFuturesContractMetadata.Default;

    public void Set(string symbol, MexcFuturesContractMetadata metadata) => _bySymbol[symbol] = metadata;

    /// <summary>Loads every contract's size and volume steps. A failure is logged and keeps what was loaded.</summary>
    public async Task Refresh(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(ContractDetailPath, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var envelope = JsonSerializer.Deserialize<ContractDetailResponse>(json);
            foreach (var contract in envelope?.Data ?? [])
            {
                if (string.IsNullOrEmpty(contract.Symbol)) continue;
                _bySymbol[contract.Symbol] = new MexcFuturesContractMetadata(
                    contract.ContractSize > 0 ? contract.ContractSize : 1m,
                    contract.MinVol > 0 ? contract.MinVol : 1m,
                    contract.VolUnit > 0 ? contract.VolUnit : 1m,
                    contract.MaxLeverage);
            }
            _logger.LogInformation("MEXC futures contract metadata loaded: {Count} contracts", _bySymbol.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "MEXC futures contract metadata could not be loaded");
        }
    }

    private sealed class ContractDetailResponse
    {
        [JsonPropertyName("data")]
        public List<ContractDetail>? Data { get; set; }
    }

    private sealed class ContractDetail
    {
        [JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [JsonPropertyName("contractSize")]
        public decimal ContractSize { get; set; }

        [JsonPropertyName("minVol")]
        public decimal MinVol { get; set; }

        [JsonPropertyName("volUnit")]
        public decimal VolUnit { get; set; }

        [JsonPropertyName("maxLeverage")]
        public int MaxLeverage { get; set; }
    }
}

using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;

namespace TradeSystem.Services.Bybit.Common;

/// <summary>
/// Commodity contracts (metals, crude oil) can be traded on Bybit only after the account has signed
/// the trading agreement (<c>POST /v5/user/agreement</c>); otherwise orders are rejected with
/// code 110123. The instrument service registers the commodity symbols it loads, and the order
/// service asks for the agreement before an order on one of them; each agreement type is signed
/// once per run.
/// </summary>
public sealed class BybitCommodityAgreementService : BaseBybitSignedHttpService
{
    private const string CommoditySymbolType = "commodity";
    private const int MetalsAgreement = 1;
    private const int CrudeOilAgreement = 2;
    private static readonly HashSet<string> MetalCoins = new(StringComparer.OrdinalIgnoreCase) { "XAU", "XAG", "XPT", "XPD" };

    private readonly ConcurrentDictionary<string, string> _commoditySymbols = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<int, bool> _signed = new();

    public BybitCommodityAgreementService(
        HttpClient httpClient,
        ILogger<BybitCommodityAgreementService> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    protected override string MarketTypeLabel => "Linear";

    /// <summary>True for the instruments-info symbolType of commodity contracts.</summary>
    public static bool IsCommoditySymbolType(string? symbolType)
        => string.Equals(symbolType, CommoditySymbolType, StringComparison.OrdinalIgnoreCase);

    public void RegisterCommoditySymbol(string symbol, string baseCoin)
        => _commoditySymbols[symbol] = baseCoin;

    /// <summary>
    /// Signs the agreement the symbol needs, if it is a registered commodity symbol and that
    /// agreement has not been signed in this run. A failure is logged and not thrown: the order
    /// then goes out and the exchange's own rejection reaches the caller.
    /// </summary>
    public async Task EnsureAgreementSigned(string symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        if (!_commoditySymbols.TryGetValue(symbol, out var baseCoin))
            return;

        var agreement = MetalCoins.Contains(baseCoin) ? MetalsAgreement : CrudeOilAgreement;
        if (_signed.ContainsKey(agreement))
            return;

        try
        {
            var response = await PostSigned<AgreementRequest, AgreementResponse>(
                "/v5/user/agreement",
                new AgreementRequest { Agree = true, CategoryV2 = agreement },
                credentials,
                cancellationToken).ConfigureAwait(false);

            if (response.RetCode == 0)
            {
                _signed[agreement] = true;
                Logger.LogInformation("Bybit commodity agreement {Agreement} signed for {Symbol}", agreement, symbol);
            }
            else
            {
                Logger.LogWarning("Bybit commodity agreement {Agreement} for {Symbol} rejected: {RetCode} {RetMsg}",
                    agreement, symbol, response.RetCode, response.RetMsg);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Bybit commodity agreement {Agreement} for {Symbol} failed", agreement, symbol);
        }
    }

    private sealed class AgreementRequest
    {
        [JsonPropertyName("agree")]
        public bool Agree { get; set; }

        [JsonPropertyName("categoryV2")]
        public int CategoryV2 { get; set; }
    }

    private sealed class AgreementResponse
    {
        [JsonPropertyName("retCode")]
        public int RetCode { get; set; }

        [JsonPropertyName("retMsg")]
        public string? RetMsg { get; set; }
    }
}

/*
 * Adds a wallet address to exchange credentials; both constructors store it without any check, and
 * IsValid is the only place it is judged, requiring it to be non-blank on top of the base checks.
 */
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Credentials;

public sealed class HyperliquidCredentials : ExchangeCredentials
{
    private readonly string _walletAddress;
    public string WalletAddress => _walletAddress;

    public HyperliquidCredentials(
        string exchangeId,
        string apiKey,
        string secretKey,
        string walletAddress)
        : base(exchangeId, apiKey, secretKey)
    {
        _walletAddress = walletAddress;
    }

    public HyperliquidCredentials(
        string exchangeId,
        string apiKey,
        string secretKey,
        string walletAddress,
        IEnumerable<MarketType> validMarketTypes)
        : base(exchangeId, apiKey, secretKey, validMarketTypes)
    {
        _walletAddress = walletAddress;
    }

    /// <summary>
    /// A null, empty or whitespace-only wallet address makes these credentials invalid even when
    /// every base check passes.
    /// </summary>
    public override bool IsValid =>
        base.IsValid && !string.IsNullOrWhiteSpace(WalletAddress);
}

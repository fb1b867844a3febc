/*
 * Adds a passphrase to exchange credentials; both constructors store it unchecked, and IsValid is
 * the only place it is judged, requiring it to be non-blank on top of the base checks.
 */
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Credentials;

public sealed class KuCoinCredentials : ExchangeCredentials
{
    private readonly string _passphrase;
    public string Passphrase => _passphrase;

    public KuCoinCredentials(
        string exchangeId,
        string apiKey,
        string secretKey,
        string passphrase)
        : base(exchangeId, apiKey, secretKey)
    {
        _passphrase = passphrase;
    }

    public KuCoinCredentials(
        string exchangeId,
        string apiKey,
        string secretKey,
        string passphrase,
        IEnumerable<MarketType> validMarketTypes)
        : base(exchangeId, apiKey, secretKey, validMarketTypes)
    {
        _passphrase = passphrase;
    }

    /// <summary>
    /// A null, empty or whitespace-only passphrase makes these credentials invalid even when the
    /// base checks pass.
    /// </summary>
    public override bool IsValid =>
        base.IsValid && !string.IsNullOrWhiteSpace(Passphrase);
}

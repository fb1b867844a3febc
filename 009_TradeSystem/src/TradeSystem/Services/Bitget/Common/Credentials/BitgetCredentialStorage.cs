using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bitget.Common.Credentials;

/// <summary>
/// The key under which the Bitget credentials are kept in the credential storage.
/// </summary>
public static class BitgetCredentialStorage
{
    public const string DefaultExchangeId = ExchangeIds.Bitget;
}

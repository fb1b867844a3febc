/*
 * An exchange key set to sync: required id, key and secret, an optional passphrase, and a Ts
 * value.
 */
namespace TradeSystem.Abstractions.Lk;

public sealed class LkKeySyncPayload
{
    public required string ExchangeId { get; init; }

    public required string ApiKey { get; init; }

    public required string Secret { get; init; }

    public string? Passphrase { get; init; }

    public long Ts { get; init; }
}

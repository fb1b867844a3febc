/*
 * A saved account email and token pair, compared by value as a record.
 */
namespace TradeSystem.Abstractions.Lk;

public sealed record LkStoredCredentials(string Email, string Token);

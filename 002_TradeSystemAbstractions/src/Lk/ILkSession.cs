/*
 * Declares session state with an authorization flag, email and token, which can be set together or
 * cleared, plus a Changed event.
 */
using System;

namespace TradeSystem.Abstractions.Lk;

public interface ILkSession
{
    bool IsAuthorized { get; }
    string Email { get; }
    string Token { get; }
    void SetAuthorized(string email, string token);
    void Clear();
    event Action Changed;
}

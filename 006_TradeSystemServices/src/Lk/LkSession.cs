/*
 * Keeps the signed-in email and token under one lock, treats a non-null token as authorized, and
 * fires Changed after each set or clear.
 */
using System;
using TradeSystem.Abstractions.Lk;

namespace TradeSystem.Services.Lk;

/// <summary>
/// Потокобезопасное состояние сессии личного кабинета.
/// </summary>
public sealed class LkSession : ILkSession
{
    private readonly object _sync = new();
    private string? _email;
    private string? _token;
    private Action? _changed;

    public bool   IsAuthorized { get { lock (_sync) return _token is not null; } }
    public string? Email       { get { lock (_sync) return _email; } }
    public string? Token       { get { lock (_sync) return _token; } }

    public void SetAuthorized(string email, string token)
    {
        if (string.IsNullOrEmpty(token))
            throw new ArgumentException(TradeSystem.Terminal.L.S.LkTokenEmpty, nameof(token));
        // Both fields change in one locked step. RaiseChanged runs only after the lock is
        // released, so handlers can read the getters without blocking.
        lock (_sync) { _email = email; _token = token; }
        RaiseChanged();
    }

    public void Clear()
    {
        lock (_sync) { _email = null; _token = null; }
        RaiseChanged();
    }

    public event Action? Changed
    {
        add    => _changed += value;
        remove => _changed -= value;
    }

    private void RaiseChanged()
    {
        // An exception from any handler is swallowed, so SetAuthorized and Clear still return
        // normally.
        try { _changed?.Invoke(); } catch { /* подписчики не должны ронять сервис */ }
    }
}

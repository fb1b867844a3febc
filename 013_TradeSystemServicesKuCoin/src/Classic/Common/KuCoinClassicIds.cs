using System.Collections.Concurrent;
using System.Globalization;

namespace TradeSystem.Services.KuCoin.Classic.Common;

/// <summary>
/// Стабильное 64-битное представление id для классического KuCoin: числовые id
/// <see cref="Register"/> разбирает напрямую; нечисловые id — детерминированный хеш со словарём
/// обратного разрешения для диагностики.
/// Так классические провайдеры хранят orderId в 64-битном поле.
/// </summary>
public sealed class KuCoinClassicIds
{
    private readonly ConcurrentDictionary<long, string> _map = new();

    /// <summary>Регистрирует id и возвращает его 64-битную форму.</summary>
    public long Register(string exchangeId)
    {
        long value = ToLong(exchangeId);
        // Zero, which comes from empty or blank input, is never stored, so Resolve(0) yields null.
        if (value != 0 && !string.IsNullOrEmpty(exchangeId))
            _map.TryAdd(value, exchangeId);
        return value;
    }

    /// <summary>Исходный id по 64-битному представлению; для числовых id возвращает само число
    /// (даже если оно не проходило через <see cref="Register"/>).</summary>
    public string? Resolve(long id)
    {
        if (_map.TryGetValue(id, out var original))
            return original;
        // A numeric id resolves to its own text even without registration; negative ids that were
        // never registered give null.
        return id > 0 ? id.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Стабильное представление: числовые id разбираются напрямую, нечисловые — FNV-1a.</summary>
    public static long ToLong(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        // A numeric string, including a negative one, is returned as is, so "12345" maps to 12345
        // and can collide with a hash value of another id.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asInt))
            return asInt;

        // Детерминированный FNV-1a 64-битный хеш (без рандомизации встроенного .NET-хеша),
        // маскируется до неотрицательного значения.
        ulong hash = 14695981039346656037UL;
        foreach (char ch in value!)
        {
            // Each UTF-16 char is hashed as one unit, so the result depends on the exact character
            // sequence and is identical across processes.
            hash ^= ch;
            hash *= 1099511628211UL;
        }

        // Clearing the sign bit keeps hashed ids non-negative, so Resolve falls back to the number
        // only for ids that look numeric.
        return (long)(hash & long.MaxValue);
    }
}

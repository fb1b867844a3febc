using System.Collections;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Упорядоченная карта «ключ → значение» для действий <c>/exchange</c>. Порядок вставки
/// сохраняется: msgpack-хэш подписи и JSON-тело строятся в этом порядке.
/// </summary>
public sealed class HyperliquidMap : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> _entries = new();

    /// <summary>Число ключей.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Добавляет ключ (или заменяет значение существующего на прежнем месте) и возвращает эту же
    /// карту, так что вызовы можно составлять цепочкой, а возвращаемое значение — не брать.
    /// </summary>
    public HyperliquidMap With(string key, object? value)
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            if (string.Equals(_entries[i].Key, key, StringComparison.Ordinal))
            {
                _entries[i] = new KeyValuePair<string, object?>(key, value);
                return this;
            }
        }

        _entries.Add(new KeyValuePair<string, object?>(key, value));
        return this;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/*
 * One hotkey as a key name plus modifier names. With Modifiers ["Ctrl","Shift"] and Key "F",
 * DisplayText joins them with " + " into "Ctrl + Shift + F".
 */
using System;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.Settings;

public sealed class HotkeyBinding
{
    public string? Key { get; set; }

    public IReadOnlyList<string> Modifiers { get; set; } = Array.Empty<string>();

    /// <summary>
    /// A null or empty Key means unassigned, and DisplayText is then empty whatever the modifiers
    /// hold.
    /// </summary>
    public bool IsAssigned => !string.IsNullOrEmpty(Key);

    public string DisplayText
    {
        get
        {
            if (!IsAssigned)
                return string.Empty;

            if (Modifiers.Count == 0)
                return Key!;

            return string.Join(" + ", Modifiers) + " + " + Key;
        }
    }

    public HotkeyBinding()
    {
    }

    public HotkeyBinding(string? key, IReadOnlyList<string>? modifiers = null)
    {
        Key       = key;
        Modifiers = modifiers ?? Array.Empty<string>();
    }

    /// <summary>
    /// The copy gets its own modifier list instead of sharing the source's.
    /// </summary>
    public HotkeyBinding Clone() => new()
    {
        Key       = Key,
        Modifiers = new List<string>(Modifiers),
    };
}

/*
 * Immutable value pairing a text string with its precomputed integer width.
 */
namespace Render.Wpf.OrderBook;

internal readonly struct CachedTextEntry
{
    public readonly string Text;
    public readonly int Width;

    public CachedTextEntry(string text, int width)
    {
        Text = text;
        Width = width;
    }
}

/*
 * Immutable pixel rectangle: X, Y, Width and Height are set once by the constructor and are
 * read-only afterwards.
 */
namespace Render.Abstractions.Common.Models;

/// <summary>
/// Область рендеринга (в пикселях).
/// </summary>
public readonly struct RenderArea
{
	public int X { get; }
	public int Y { get; }
	public int Width { get; }
	public int Height { get; }

	public RenderArea(int x, int y, int width, int height)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}
}

namespace Render.Abstractions.Common.Models;

/// <summary>
/// Позиция и размер элемента (в пикселях).
/// </summary>
public readonly struct RenderPosition
{
	public int X { get; }
	public int Y { get; }
	public int Width { get; }
	public int Height { get; }

	public RenderPosition(int x, int y, int width, int height)
	{
		X = x;
		Y = y;
		Width = width;
		Height = height;
	}

	/// <summary>
	/// Точка без размера (например, позиция текста).
	/// </summary>
	public static RenderPosition FromPoint(int x, int y) => new(x, y, 0, 0);
}

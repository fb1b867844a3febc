namespace Render.Abstractions.Common.Models;

/// <summary>
/// Замер ширины и высоты текста (в пикселях).
/// </summary>
public readonly struct TextMeasurement
{
	public int Width { get; }
	public int Height { get; }

	/// <summary>
	/// Values are stored as given, with no check against negative sizes.
	/// </summary>
	public TextMeasurement(int width, int height)
	{
		Width = width;
		Height = height;
	}
}

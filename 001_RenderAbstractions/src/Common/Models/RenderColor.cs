using System.Globalization;
using System.Text.Json.Serialization;

namespace Render.Abstractions.Common.Models;

/// <summary>
/// Цвет в формате RGBA (по байту на канал).
/// </summary>
public readonly struct RenderColor : IEquatable<RenderColor>
{
	public byte R { get; }
	public byte G { get; }
	public byte B { get; }
	public byte A { get; }

	/// <summary>
	/// Parameter names match the properties, so a colour read back from theme JSON goes through
	/// this constructor.
	/// </summary>
	[JsonConstructor]
	public RenderColor(byte r, byte g, byte b, byte a)
	{
		R = r;
		G = g;
		B = b;
		A = a;
	}

	/// <summary>
	/// Разбирает строку "#RRGGBB" или "#RRGGBBAA" (альфа последним байтом).
	/// Бросает исключение на null и на неверный формат.
	/// </summary>
	public static RenderColor FromHex(string hex)
	{
		ArgumentNullException.ThrowIfNull(hex);
		if (hex.Length is not (7 or 9) || hex[0] != '#')
			throw new FormatException($"Invalid color '{hex}': expected #RRGGBB or #RRGGBBAA.");

		byte r = ParseByte(hex, 1);
		byte g = ParseByte(hex, 3);
		byte b = ParseByte(hex, 5);
		byte a = hex.Length == 9 ? ParseByte(hex, 7) : (byte)255;
		return new RenderColor(r, g, b, a);
	}

	private static byte ParseByte(string hex, int start)
	{
		if (!byte.TryParse(hex.AsSpan(start, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
			throw new FormatException($"Invalid color '{hex}': expected #RRGGBB or #RRGGBBAA.");
		return value;
	}

	public bool Equals(RenderColor other) => R == other.R && G == other.G && B == other.B && A == other.A;

	public override bool Equals(object? obj) => obj is RenderColor other && Equals(other);

	public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

	public static bool operator ==(RenderColor left, RenderColor right) => left.Equals(right);

	public static bool operator !=(RenderColor left, RenderColor right) => !left.Equals(right);

	public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
}

using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Кодек кадров BingX WebSocket: бинарные кадры сжаты GZIP; числовые поля приходят строкой или числом.
/// </summary>
internal static class BingXWsCodec
{
    /// <summary>
    /// Разворачивает GZIP-кадр в UTF-8 текст; пустой или несжатый кадр даёт null.
    /// </summary>
    public static string? TryDecompress(ReadOnlyMemory<byte> bytes)
    {
        // The GZIP header starts with 0x1F 0x8B; anything else is not a compressed frame.
        var span = bytes.Span;
        if (span.Length < 2 || span[0] != 0x1F || span[1] != 0x8B)
            return null;

        try
        {
            using var input = new MemoryStream(bytes.ToArray());
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Десятичное значение из строки или числа; прочие виды — false и 0.</summary>
    public static bool TryReadDecimal(JsonElement element, out decimal value)
    {
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetDecimal(out value),
            JsonValueKind.String => decimal.TryParse(element.GetString(),
                NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value),
            _ => false
        };
    }

    /// <summary>Целое int64 из строки или числа; прочие виды — false и 0.</summary>
    public static bool TryReadInt64(JsonElement element, out long value)
    {
        value = 0;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt64(out value),
            JsonValueKind.String => long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value),
            _ => false
        };
    }
}

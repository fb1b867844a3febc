/*
 * Turns a tree of nulls, bools, strings, int, long and ulong values, HyperliquidMap objects and
 * read-only object lists into msgpack bytes (Pack) or a JSON string (ToJson). Both public methods
 * recurse over the tree through parallel switches, so the same tree can be turned into both forms.
 * Both paths walk maps in their enumeration order, so keys appear in the same order in the bytes
 * and in the JSON. Any other type, including decimal and double, throws NotSupportedException.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Минимальный msgpack-сериализатор для подписи exchange-запросов Hyperliquid (action-хэш).
/// Кодирует только нужные типы: строки, целые, логические, nil, ассоциативные карты и массивы.
/// Целые уходят как есть, все денежные значения — строками, поэтому float не нужен.
/// </summary>
public static class HyperliquidMsgPack
{
    public static byte[] Pack(object? value)
    {
        // Starts at 256 bytes and grows as Write asks for spans; ToArray copies the written part,
        // so the result does not share memory with the writer.
        var buffer = new ArrayBufferWriter<byte>(256);
        Write(buffer, value);
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// То же дерево, но как JSON-тело запроса.
    /// </summary>
    public static string ToJson(object? value)
    {
        using var stream = new MemoryStream();
        // The inner using ends before the stream is read, because disposing the Utf8JsonWriter
        // flushes its buffered output; without that, ToArray could return an incomplete body.
        using (var writer = new Utf8JsonWriter(stream))
            WriteJson(writer, value);

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(IBufferWriter<byte> buffer, object? value)
    {
        // The map case comes before the list case, so a value that matches both patterns is
        // encoded as a map; reordering the cases would change the bytes.
        switch (value)
        {
            case null:
                WriteByte(buffer, 0xC0);
                break;
            case bool b:
                WriteByte(buffer, b ? (byte)0xC3 : (byte)0xC2);
                break;
            case string s:
                WriteString(buffer, s);
                break;
            // An int widens to long and uses the signed encoder, so 5 gives the same byte whether
            // it arrives as int or long.
            case int i:
                WriteInteger(buffer, i);
                break;
            case long l:
                WriteInteger(buffer, l);
                break;
            case ulong ul:
                WriteUnsigned(buffer, ul);
                break;
            case HyperliquidMap map:
                WriteMapHeader(buffer, map.Count);
                foreach (var (key, v) in map)
                {
                    WriteString(buffer, key);
                    Write(buffer, v);
                }
                break;
            case IReadOnlyList<object?> list:
                WriteArrayHeader(buffer, list.Count);
                foreach (var item in list)
                    Write(buffer, item);
                break;
            default:
                throw new NotSupportedException(
                    $"Hyperliquid msgpack: тип {value.GetType().Name} не поддерживается (числа передаются строками).");
        }
    }

    private static void WriteInteger(IBufferWriter<byte> buffer, long value)
    {
        // Non-negative values go through the unsigned encoder, so 200 becomes uint8 (0xCC 0xC8)
        // rather than a signed form; only negative values use the signed formats below.
        if (value >= 0)
        {
            WriteUnsigned(buffer, (ulong)value);
        }
        else if (value >= -32)
        {
            // Negative fixint: -1 through -32 become the single bytes 0xFF through 0xE0; for
            // example, -5 casts to 0xFB.
            WriteByte(buffer, (byte)value);
        }
        else if (value >= sbyte.MinValue)
        {
            WriteByte(buffer, 0xD0);
            // int8: -100 gives 0xD0 0x9C, the second byte being the two's-complement form of the
            // value.
            WriteByte(buffer, unchecked((byte)(sbyte)value));
        }
        else if (value >= short.MinValue)
        {
            WriteByte(buffer, 0xD1);
            // Each multi-byte form asks for a span, writes big-endian as msgpack requires, then
            // advances by the same width; without Advance the next write would overwrite these
            // bytes.
            BinaryPrimitives.WriteInt16BigEndian(buffer.GetSpan(2), (short)value);
            buffer.Advance(2);
        }
        else if (value >= int.MinValue)
        {
            WriteByte(buffer, 0xD2);
            BinaryPrimitives.WriteInt32BigEndian(buffer.GetSpan(4), (int)value);
            buffer.Advance(4);
        }
        else
        {
            WriteByte(buffer, 0xD3);
            BinaryPrimitives.WriteInt64BigEndian(buffer.GetSpan(8), value);
            buffer.Advance(8);
        }
    }

    private static void WriteUnsigned(IBufferWriter<byte> buffer, ulong value)
    {
        // Picks the smallest form. Values below 128 are a positive fixint, and 300, for example,
        // lands in uint16 as 0xCD 0x01 0x2C.
        if (value < 0x80)
        {
            WriteByte(buffer, (byte)value);
        }
        else if (value <= byte.MaxValue)
        {
            WriteByte(buffer, 0xCC);
            WriteByte(buffer, (byte)value);
        }
        else if (value <= ushort.MaxValue)
        {
            WriteByte(buffer, 0xCD);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), (ushort)value);
            buffer.Advance(2);
        }
        else if (value <= uint.MaxValue)
        {
            WriteByte(buffer, 0xCE);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.GetSpan(4), (uint)value);
            buffer.Advance(4);
        }
        else
        {
            WriteByte(buffer, 0xCF);
            BinaryPrimitives.WriteUInt64BigEndian(buffer.GetSpan(8), value);
            buffer.Advance(8);
        }
    }

    private static void WriteString(IBufferWriter<byte> buffer, string value)
    {
        // The length prefix counts UTF-8 bytes, not characters, so non-ASCII text can need a
        // longer header than its character count suggests.
        var byteCount = Encoding.UTF8.GetByteCount(value);

        if (byteCount < 32)
        {
            // fixstr: up to 31 bytes fit in a single header byte, so "BTC" is written as 0xA3
            // followed by its three bytes.
            WriteByte(buffer, (byte)(0xA0 | byteCount));
        }
        else if (byteCount <= byte.MaxValue)
        {
            WriteByte(buffer, 0xD9);
            WriteByte(buffer, (byte)byteCount);
        }
        else if (byteCount <= ushort.MaxValue)
        {
            WriteByte(buffer, 0xDA);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), (ushort)byteCount);
            buffer.Advance(2);
        }
        else
        {
            WriteByte(buffer, 0xDB);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.GetSpan(4), (uint)byteCount);
            buffer.Advance(4);
        }

        // Encodes directly into a span of byteCount bytes requested after the header, then
        // advances by that count.
        var span = buffer.GetSpan(byteCount);
        Encoding.UTF8.GetBytes(value, span);
        buffer.Advance(byteCount);
    }

    private static void WriteMapHeader(IBufferWriter<byte> buffer, int count)
    {
        // Up to 15 entries fit in a fixmap byte; three keys, for example, give 0x83. Larger counts
        // use map16 or map32.
        if (count < 16)
        {
            WriteByte(buffer, (byte)(0x80 | count));
        }
        else if (count <= ushort.MaxValue)
        {
            WriteByte(buffer, 0xDE);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), (ushort)count);
            buffer.Advance(2);
        }
        else
        {
            WriteByte(buffer, 0xDF);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.GetSpan(4), (uint)count);
            buffer.Advance(4);
        }
    }

    private static void WriteArrayHeader(IBufferWriter<byte> buffer, int count)
    {
        // Same thresholds as the map header but with the array markers; two items, for example,
        // give 0x92.
        if (count < 16)
        {
            WriteByte(buffer, (byte)(0x90 | count));
        }
        else if (count <= ushort.MaxValue)
        {
            WriteByte(buffer, 0xDC);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), (ushort)count);
            buffer.Advance(2);
        }
        else
        {
            WriteByte(buffer, 0xDD);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.GetSpan(4), (uint)count);
            buffer.Advance(4);
        }
    }

    private static void WriteByte(IBufferWriter<byte> buffer, byte value)
    {
        buffer.GetSpan(1)[0] = value;
        buffer.Advance(1);
    }

    private static void WriteJson(Utf8JsonWriter writer, object? value)
    {
        // Mirrors Write case by case, so the same set of types is accepted by both paths and any
        // other type throws.
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case string s:
                writer.WriteStringValue(s);
                break;
            case int i:
                writer.WriteNumberValue(i);
                break;
            case long l:
                writer.WriteNumberValue(l);
                break;
            case ulong ul:
                writer.WriteNumberValue(ul);
                break;
            case HyperliquidMap map:
                writer.WriteStartObject();
                foreach (var (key, v) in map)
                {
                    writer.WritePropertyName(key);
                    WriteJson(writer, v);
                }

                writer.WriteEndObject();
                break;
            case IReadOnlyList<object?> list:
                writer.WriteStartArray();
                foreach (var item in list)
                    WriteJson(writer, item);
                writer.WriteEndArray();
                break;
            default:
                throw new NotSupportedException(
                    $"Hyperliquid JSON: тип {value.GetType().Name} не поддерживается.");
        }
    }
}

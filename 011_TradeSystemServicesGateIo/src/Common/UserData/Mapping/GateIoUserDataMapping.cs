using System.Collections.Generic;
using System.Text.Json;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.UserData.Mapping
{
    /// <summary>
    /// Общие маппинги user-data событий GateIo: время события, сторона, time-in-force,
    /// клиентский id из префиксованного <c>text</c>.
    /// </summary>
    internal static class GateIoUserDataMapping
    {
        /// <summary>Префикс пользовательского <c>text</c> ордера GateIo.</summary>
        public const string TextPrefix = "t-";

        public static string ClientOrderIdFromText(string? text)
        {
            // Null or empty text maps to an empty string, never null.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Only a case-sensitive "t-" prefix is stripped once; "t-abc" gives "abc", while
            // "T-abc" stays as it is.
            return text.StartsWith(TextPrefix, System.StringComparison.Ordinal)
                ? text[TextPrefix.Length..]
                : text;
        }

        public static OrderSide SideFromString(string? side)
            => string.Equals(side, "sell", System.StringComparison.OrdinalIgnoreCase) ? OrderSide.Sell : OrderSide.Buy;

        /// <summary>
        /// Unknown or null values default to Gtc.
        /// </summary>
        public static TimeInForce TimeInForceFromString(string? tif) => tif?.ToLowerInvariant() switch
        {
            "ioc" => TimeInForce.IOC,
            "fok" => TimeInForce.FOK,
            "poc" => TimeInForce.GTX,
            _ => TimeInForce.GTC,
        };

        /// <summary>Время в миллисекундах из поля <paramref name="msField"/>, если оно положительно;
        /// иначе из поля <paramref name="secField"/>; иначе 0.</summary>
        public static long ReadTimeMs(JsonElement item, string msField, string secField)
        {
            if (GateIoJson.ReadUnixMs(item, msField, out var ms) && ms > 0) return ms;
            // The seconds field is read through the same ReadUnixMs helper, so its result is taken
            // as milliseconds. A present but non-positive value is returned as it is rather than
            // replaced by 0.
            return GateIoJson.ReadUnixMs(item, secField, out var sec) ? sec : 0;
        }

        /// <summary>
        /// Время кадра user-data канала: <c>time_ms</c>, при его отсутствии <c>time</c>, иначе 0.
        /// </summary>
        public static long ReadFrameTimeMs(JsonElement root)
            => ReadTimeMs(root, "time_ms", "time");

        /// <summary>Элементы <c>result</c>: массив перечисляется поэлементно, одиночный объект
        /// возвращается как единственный элемент.</summary>
        public static IEnumerable<JsonElement> ResultItems(JsonElement root)
        {
            // A frame without "result", or whose result is a scalar, yields no items.
            if (!root.TryGetProperty("result", out var result)) yield break;
            if (result.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in result.EnumerateArray()) yield return item;
            }
            else if (result.ValueKind == JsonValueKind.Object)
            {
                yield return result;
            }
        }
    }
}

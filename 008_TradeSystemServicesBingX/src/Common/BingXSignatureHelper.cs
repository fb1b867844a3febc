using System.Globalization;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Подпись запросов BingX: канонический query (ключи по алфавиту, <c>k=v&amp;…</c>) и HMAC-SHA256 от него в hex.
/// </summary>
internal static class BingXSignatureHelper
{
    /// <summary>
    /// Метка времени запроса в мс: локальное время минус смещение от сервера (offset = local − server).
    /// </summary>
    public static string GetTimestamp(long offsetMs)
        => (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - offsetMs).ToString(CultureInfo.InvariantCulture);

    /// <summary>Параметры, отсортированные по ключу (ordinal), в виде <c>a=1&amp;b=2</c>.</summary>
    public static string BuildCanonical(Dictionary<string, string> parameters)
        => string.Join("&", parameters
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value));

    public static string CreateSignature(string canonical, string secretKey)
        => HmacSignatureHelper.CreateHmacSha256(canonical, secretKey);
}

using System.Security.Cryptography;
using System.Text;
using TradeSystem.Services.Common;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Подписи Gate.io API v4 (HMAC-SHA512, hex в нижнем регистре).
/// REST: <c>METHOD\nPATH\nQUERY\nhex(SHA512(body))\nTIMESTAMP</c>;
/// WebSocket: <c>channel=&lt;channel&gt;&amp;event=&lt;event&gt;&amp;time=&lt;time&gt;</c>.
/// </summary>
public static class GateIoSignatureHelper
{
    /// <summary>
    /// Unix-время сервера в секундах: смещение измерено как «локальные минус серверные» (мс),
    /// поэтому вычитается.
    /// </summary>
    public static long GetTimestampSeconds(long offsetMs) =>
        (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - offsetMs) / 1000L;

    public static string SignRest(string method, string path, string query, string body, long timestampSeconds, string secret)
    {
        var bodyHash = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(body ?? string.Empty))).ToLowerInvariant();
        var payload = $"{method.ToUpperInvariant()}\n{path}\n{query}\n{bodyHash}\n{timestampSeconds}";
        return HmacSignatureHelper.CreateHmacSha512(payload, secret);
    }

    public static string SignWs(string channel, string eventName, long timestampSeconds, string secret) =>
        HmacSignatureHelper.CreateHmacSha512($"channel={channel}&event={eventName}&time={timestampSeconds}", secret);
}

using TradeSystem.Services.Common;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Подпись запросов KuCoin (ключ API версии 3): base64 HMAC-SHA256 строки
/// timestamp + METHOD + путь с query + тело, и passphrase, подписанный тем же секретом.
/// </summary>
public static class KuCoinSignatureHelper
{
    /// <summary>Метка времени в мс по часам сервера: локальное время минус смещение синхронизатора.</summary>
    public static long GetTimestampMs(long offsetMs) =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - offsetMs;

    /// <summary>Подпись REST-запроса (заголовок KC-API-SIGN).</summary>
    public static string SignRest(long timestamp, string method, string pathWithQuery, string body, string secret) =>
        HmacSignatureHelper.CreateHmacSha256Base64(timestamp + method.ToUpperInvariant() + pathWithQuery + body, secret);

    /// <summary>Passphrase для ключа версии 2/3 (заголовок KC-API-PASSPHRASE).</summary>
    public static string SignPassphrase(string passphrase, string secret) =>
        HmacSignatureHelper.CreateHmacSha256Base64(passphrase, secret);
}

/*
 * Computes HMAC signatures of a message under a secret key, with both strings encoded as UTF-8
 * bytes, and returns them as lowercase hex for SHA-256 or SHA-512, or as Base64 for SHA-256. Each
 * method creates and disposes its own HMAC instance, so calls share no state.
 */
using System;
using System.Security.Cryptography;

namespace TradeSystem.Services.Common;

public static class HmacSignatureHelper
{
    public static string CreateHmacSha256(string message, string secretKey)
    {
        var key = System.Text.Encoding.UTF8.GetBytes(secretKey);
        var msg = System.Text.Encoding.UTF8.GetBytes(message);
        using var hmac = new HMACSHA256(key);
        var hash = hmac.ComputeHash(msg);
        // ToHexString gives uppercase, so lowering yields lowercase hex; the 32-byte digest
        // becomes 64 characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string CreateHmacSha512(string message, string secretKey)
    {
        var key = System.Text.Encoding.UTF8.GetBytes(secretKey);
        var msg = System.Text.Encoding.UTF8.GetBytes(message);
        using var hmac = new HMACSHA512(key);
        var hash = hmac.ComputeHash(msg);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string CreateHmacSha256Base64(string message, string secretKey)
    {
        var key = System.Text.Encoding.UTF8.GetBytes(secretKey);
        var msg = System.Text.Encoding.UTF8.GetBytes(message);
        using var hmac = new HMACSHA256(key);
        var hash = hmac.ComputeHash(msg);
        // The 32-byte digest encodes to 44 Base64 characters, ending in one '=' pad.
        return Convert.ToBase64String(hash);
    }
}

// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData from the package of that name), which throws
// PlatformNotSupportedException off Windows. Compiled into TradeSystem.Services only when the build is not on Windows
// (see 006_TradeSystemServices/TradeSystem.Services.csproj); on Windows the real package is used.
// Plain: Protect and Unprotect return a copy of the bytes unchanged; nothing is encrypted.
namespace System.Security.Cryptography;

/// <summary>Scope of the (stand-in) protection; kept for the callers' signatures only.</summary>
internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

/// <summary>Plain stand-in for DPAPI: returns the data as given.</summary>
internal static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        return (byte[])userData.Clone();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        return (byte[])encryptedData.Clone();
    }
}

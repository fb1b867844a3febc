/*
 * Encrypts and decrypts strings and reports whether it has been initialized.
 */
namespace TradeSystem.Abstractions.Security;

public interface IPinEncryptionService
{
    string Encrypt(string plainText);
    string Decrypt(string cipherBase64);
    bool IsInitialized { get; }
}

using System.Security.Cryptography;
using System.Text;
using TradeSystem.Abstractions.Security;

namespace TradeSystem.Services.Security;

/// <summary>
/// Шифрует строки ключом, выведенным из PIN (PBKDF2-SHA256 с солью установки), алгоритмом AES-GCM.
/// До <see cref="Initialize"/> сервис не инициализирован и Encrypt/Decrypt бросают исключение.
/// Формат шифртекста: Base64(nonce | tag | ciphertext).
/// </summary>
public sealed class PinEncryptionService : IPinEncryptionService
{
    private const int KeySize = 32;
    private const int SaltSize = 16;
    private const int Iterations = 100_000;

    private readonly string _saltFilePath;
    private readonly object _sync = new();
    private byte[]? _key;

    public PinEncryptionService()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        _saltFilePath = Path.Combine(directory, "pin.salt");
    }

    public bool IsInitialized
    {
        get { lock (_sync) return _key != null; }
    }

    /// <summary>
    /// Derives the key from the PIN. The salt is created on first use and kept beside the other
    /// settings, so the same PIN gives the same key on every start.
    /// </summary>
    public void Initialize(string pin)
    {
        if (string.IsNullOrEmpty(pin))
            throw new ArgumentException("PIN не может быть пустым.", nameof(pin));

        var key = Rfc2898DeriveBytes.Pbkdf2(pin, GetOrCreateSalt(), Iterations, HashAlgorithmName.SHA256, KeySize);
        lock (_sync) _key = key;
    }

    public string Encrypt(string plainText)
    {
        var key = GetKey();
        var plain = Encoding.UTF8.GetBytes(plainText);
        var output = new byte[AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize + plain.Length];
        var nonce = output.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        var tag = output.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
        var cipher = output.AsSpan(nonce.Length + tag.Length);

        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String(output);
    }

    public string Decrypt(string cipherBase64)
    {
        var key = GetKey();
        var input = Convert.FromBase64String(cipherBase64);
        var nonce = input.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        var tag = input.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
        var cipher = input.AsSpan(nonce.Length + tag.Length);
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(key, tag.Length);
        aes.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] GetKey()
    {
        lock (_sync)
        {
            return _key ?? throw new InvalidOperationException("PIN-шифрование не инициализировано.");
        }
    }

    private byte[] GetOrCreateSalt()
    {
        if (File.Exists(_saltFilePath))
            return File.ReadAllBytes(_saltFilePath);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        Directory.CreateDirectory(Path.GetDirectoryName(_saltFilePath)!);
        File.WriteAllBytes(_saltFilePath, salt);
        return salt;
    }
}

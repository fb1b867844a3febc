namespace TradeSystem.Services.Aster.Common;

using System.Text;
using TradeSystem.Services.Common.Crypto;

/// <summary>
/// EIP-712 signing for Aster Futures API v3.
/// </summary>
/// <remarks>
/// Типизированные данные имеют вид:
/// <code>
/// EIP712Domain(name, version, chainId, verifyingContract)
/// Message(string msg)
/// </code>
/// Domain name — <c>AsterSignTransaction</c>, version — <c>1</c>; <c>verifyingContract</c> в домене задаётся нулевым адресом.
/// <c>msg</c> — это строковый вывод <c>toPostString</c> (отсортированные по ключу пары
/// <c>key=value</c>, соединённые <c>&amp;</c>); он встраивается в подписанное сообщение как <c>keccak256(msg)</c>.
/// </remarks>
public static class AsterEip712Signer
{
    /// <summary>
    /// The chain id goes into the EIP-712 domain, so mainnet and testnet signatures cannot be used
    /// interchangeably.
    /// </summary>
    public const long MainnetChainId = 1666;
    public const long TestnetChainId = 714;

    private const string DomainName = "AsterSignTransaction";
    private const string DomainVersion = "1";
    private const string ExchangeLabel = "Aster";

    // keccak256("Message(string msg)")
    private static readonly byte[] MessageTypeHash = EthereumSecp256k1.Keccak256(Encoding.ASCII.GetBytes("Message(string msg)"));

    /// <summary>Подпись строки <paramref name="msg"/> (toPostString).</summary>
    public static string Sign(string msg, string privateKeyHex, long chainId)
        => EthereumSecp256k1.SignDigest(TypedDataDigest(msg, chainId), privateKeyHex, ExchangeLabel).ToCompactHex();

    /// <summary>Адрес кошелька по его приватному ключу.</summary>
    public static string AddressFromPrivateKey(string privateKeyHex)
        => EthereumSecp256k1.AddressFromPrivateKey(privateKeyHex, ExchangeLabel);

    /// <summary>Домен для данного <paramref name="chainId"/> — поле <c>verifyingContract</c> задаётся нулевым адресом.</summary>
    public static byte[] DomainSeparator(long chainId)
        => DomainSeparator(DomainName, DomainVersion, chainId, verifyingContract: new byte[20]);

    public static byte[] DomainSeparator(string name, string version, long chainId, byte[] verifyingContract)
        => EthereumSecp256k1.DomainSeparator(name, version, chainId, verifyingContract);

    /// <summary>Keccak-256 — legacy Keccak (pad 0x01), не SHA3-256.</summary>
    public static byte[] Keccak256(byte[] data) => EthereumSecp256k1.Keccak256(data);

    /// <summary>
    /// Message struct hash is keccak256(typeHash ‖ keccak256(msg)): 32 bytes each, 64 in total,
    /// because a dynamic string field is encoded as its hash.
    /// </summary>
    private static byte[] TypedDataDigest(string msg, long chainId)
    {
        var structEncoding = new byte[64];
        MessageTypeHash.CopyTo(structEncoding, 0);
        Keccak256(Encoding.UTF8.GetBytes(msg)).CopyTo(structEncoding, 32);
        // The domain separator is rebuilt on every call, not cached.
        return EthereumSecp256k1.TypedDataDigest(DomainSeparator(chainId), Keccak256(structEncoding));
    }
}

using System;
using System.Buffers.Binary;
using System.Text;
using TradeSystem.Services.Common.Crypto;

namespace TradeSystem.Services.Hyperliquid.Common.Private
{
    /// <summary>Подпись Ethereum-style: { r, s, v } в hex.</summary>
    public readonly record struct HyperliquidSignature(string R, string S, int V)
    {
        /// <summary>Карта для поля "signature" запроса /exchange.</summary>
        public HyperliquidMap ToMap() => new HyperliquidMap().With("r", R).With("s", S).With("v", V);
    }

    /// <summary>
    /// Подпись действий Hyperliquid (L1-уровень): действие → msgpack → + nonce (+ хэш vault/expires) →
    /// connectionId = keccak-хэш → EIP-712 (домен Exchange, Agent) → secp256k1.
    /// Спецификация: https://hyperliquid.gitbook.io/hyperliquid-docs/for-developers/api/signing
    /// </summary>
    public static class HyperliquidSigner
    {
        private const string ExchangeLabel = "Hyperliquid";
        /// <summary>
        /// Chain id 1337 is fixed for agent signatures on both networks; mainnet and testnet differ
        /// only through the source hash.
        /// </summary>
        private const long AgentChainId = 1337;

        // EIP-712: Agent(string source,bytes32 connectionId); source = "a" (mainnet) / "b" (testnet).
        private static readonly byte[] AgentDomainSeparator = EthereumSecp256k1.DomainSeparator("Exchange", "1", AgentChainId, new byte[20]);
        /// <summary>
        /// The type string must match the EIP-712 struct byte for byte; any change alters every
        /// signature.
        /// </summary>
        private static readonly byte[] AgentTypeHash = EthereumSecp256k1.Keccak256(Encoding.ASCII.GetBytes("Agent(string source,bytes32 connectionId)"));
        private static readonly byte[] SourceMainnetHash = EthereumSecp256k1.Keccak256(Encoding.ASCII.GetBytes("a"));
        private static readonly byte[] SourceTestnetHash = EthereumSecp256k1.Keccak256(Encoding.ASCII.GetBytes("b"));

        /// <summary>
        /// connectionId действия: msgpack(action) ++ nonce BE ++ [0x00 | 0x01 + vaultAddress 20 байт]
        /// ++ [0x00 + expiresAfter BE 8 байт] → keccak-256.
        /// </summary>
        public static byte[] ActionHash(HyperliquidMap action, long nonce, string? vaultAddress = null, long? expiresAfter = null)
        {
            var packed = HyperliquidMsgPack.Pack(action);
            // Size = msgpack + 8-byte nonce + 1 flag byte + 20 if a vault is given + 9 (flag + 8)
            // if expiresAfter is given. Example: a 50-byte action with no vault and no expiry
            // gives 59 bytes.
            var data = new byte[packed.Length + 8 + 1 + (vaultAddress == null ? 0 : 20) + (expiresAfter == null ? 0 : 9)];
            var offset = 0;

            packed.CopyTo(data, offset);
            offset += packed.Length;

            // A negative nonce is reinterpreted as its unsigned two's-complement value.
            BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(offset, 8), (ulong)nonce);
            offset += 8;

            if (vaultAddress == null)
            {
                data[offset++] = 0x00;
            }
            else
            {
                data[offset++] = 0x01;
                EthereumSecp256k1.AddressBytes(vaultAddress).CopyTo(data, offset);
                offset += 20;
            }

            // The expiry block is appended only when given. Unlike the vault flag, there is no
            // byte at all when it's absent.
            if (expiresAfter != null)
            {
                data[offset++] = 0x00;
                BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(offset, 8), (ulong)expiresAfter.Value);
                offset += 8;
            }

            return EthereumSecp256k1.Keccak256(data);
        }

        /// <summary>EIP-712-хэш agent-сообщения с connectionId = actionHash.</summary>
        public static byte[] AgentDigest(byte[] connectionId, bool isMainnet)
        {
            // The struct hash is three 32-byte words: type hash, keccak of the source string, and
            // connectionId. connectionId must be 32 bytes, or the copy fails or writes past the
            // end.
            var message = new byte[96];
            AgentTypeHash.CopyTo(message, 0);
            (isMainnet ? SourceMainnetHash : SourceTestnetHash).CopyTo(message, 32);
            connectionId.CopyTo(message, 64);

            return EthereumSecp256k1.TypedDataDigest(AgentDomainSeparator, EthereumSecp256k1.Keccak256(message));
        }

        /// <summary>
        /// Подписывает L1-действие. Возвращает r/s/v для поля "signature" запроса /exchange;
        /// тот же nonce и поля действия отправляются в запросе без изменений.
        /// </summary>
        public static HyperliquidSignature SignL1Action(
            HyperliquidMap action,
            long nonce,
            string privateKeyHex,
            bool isMainnet,
            string? vaultAddress = null,
            long? expiresAfter = null)
        {
            var connectionId = ActionHash(action, nonce, vaultAddress, expiresAfter);
            var digest = AgentDigest(connectionId, isMainnet);
            // The digest is signed directly with the key; the nonce and action fields must be sent
            // unchanged, or the exchange computes a different hash.
            var signature = EthereumSecp256k1.SignDigest(digest, privateKeyHex, ExchangeLabel);

            return new HyperliquidSignature(
                EthereumSignature.ToUnpaddedHex(signature.R),
                EthereumSignature.ToUnpaddedHex(signature.S),
                signature.V);
        }

        /// <summary>EVM-адрес ("0x" + hex нижним регистром), соответствующий приватному ключу (API wallet).</summary>
        public static string AddressFromPrivateKey(string privateKeyHex) =>
            EthereumSecp256k1.AddressFromPrivateKey(privateKeyHex, ExchangeLabel);
    }
}

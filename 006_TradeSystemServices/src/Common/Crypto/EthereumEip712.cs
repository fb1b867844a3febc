using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using System.Text;

namespace TradeSystem.Services.Common.Crypto;

/// <summary>An ECDSA signature in the compact (r‖s‖v, v ∈ {27,28}) form Ethereum wallets verify.</summary>
/// <param name="R">The signature's r component.</param>
/// <param name="S">The signature's s component, normalized to the canonical low half of the curve order.</param>
/// <param name="V">The recovery id offset by 27 — 27 or 28.</param>
/// <remarks>An immutable value object; compared structurally via its generated record equality members.</remarks>
public readonly record struct EthereumSignature(BigInteger R, BigInteger S, int V)
{
    /// <summary>
    /// Serializes the signature to the 65-byte r‖s‖v form wallets expect (32-byte r, 32-byte s, 1-byte v).
    /// </summary>
    /// <returns>The signature as a <c>0x</c>-prefixed lowercase hex string, 130 digits plus the prefix.</returns>
    public string ToCompactHex()
    {
        // Layout is 32-byte r, then 32-byte s, then the one-byte v at index 64. CopyTo32 left-pads
        // shorter values with zeros.
        var bytes = new byte[65];
        EthereumSecp256k1.CopyTo32(R, bytes, 0);
        EthereumSecp256k1.CopyTo32(S, bytes, 32);
        bytes[64] = (byte)V;
        return "0x" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// The <c>0x</c>-prefixed lowercase hex of a non-negative <see cref="BigInteger"/>, not left-padded to a
    /// fixed width. Signature components are padded to 32 bytes instead — see <see cref="ToCompactHex"/>.
    /// </summary>
    /// <param name="value">A non-negative value to render.</param>
    /// <returns>The unpadded <c>0x</c>-prefixed lowercase hex form of <paramref name="value"/>.</returns>
    public static string ToUnpaddedHex(BigInteger value)
    {
        var hex = value.ToString(16);
        // Guards against an empty digit string, so the result is always at least "0x0".
        return "0x" + (hex.Length == 0 ? "0" : hex);
    }

    /// <summary>
    /// Formats this signature for readable log output as <c>EthereumSignature { R = ..., S = ..., V = ... }</c>.
    /// </summary>
    /// <returns>The formatted signature string.</returns>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(EthereumSignature));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends the <c>R</c>, <c>S</c>, and <c>V</c> members as <c>&quot;R = &lt;value&gt;, S = &lt;value&gt;, V = &lt;value&gt;&quot;</c>.
    /// </summary>
    /// <param name="builder">The builder to append to.</param>
    /// <returns>Always <see langword="true"/>, signaling that a member was printed.</returns>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("R = ");
        builder.Append((object?)R);
        builder.Append(", S = ");
        builder.Append((object?)S);
        builder.Append(", V = ");
        builder.Append(V.ToString());
        return true;
    }
}

/// <summary>
/// Secp256k1 + Keccak-256 primitives for Ethereum's EIP-712 typed-data signing.
/// </summary>
/// <remarks>
/// Backed by BouncyCastle. Keccak-256 uses the original Ethereum 0x01 padding byte, not the 0x06 domain
/// padding of FIPS 202 SHA-3-256, so SHA-3-256 cannot stand in for it.
/// </remarks>
public static class EthereumSecp256k1
{
    private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("secp256k1");
    private static readonly ECDomainParameters Domain = new(Curve.Curve, Curve.G, Curve.N, Curve.H);
    /// <summary>
    /// Used by SignDigest for the low-s rule: any s above n/2 is replaced by n - s.
    /// </summary>
    private static readonly BigInteger HalfOrder = Curve.N.ShiftRight(1);
    /// <summary>
    /// Computed once, because the domain type string is fixed. Its field order must match the words
    /// written in DomainSeparator.
    /// </summary>
    private static readonly byte[] DomainTypeHash = Keccak256(Encoding.ASCII.GetBytes(
        "EIP712Domain(string name,string version,uint256 chainId,address verifyingContract)"));

    /// <summary>Keccak-256 (original Ethereum padding, NOT FIPS 202 SHA-3's 0x06 padding) of <paramref name="data"/>.</summary>
    /// <param name="data">The bytes to hash.</param>
    /// <returns>The 32-byte Keccak-256 digest.</returns>
    public static byte[] Keccak256(byte[] data)
    {
        var digest = new KeccakDigest(256);
        digest.BlockUpdate(data, 0, data.Length);
        var output = new byte[32];
        digest.DoFinal(output, 0);
        return output;
    }

    /// <summary>
    /// The EIP-712 domain separator: <c>keccak256(abi.encode(EIP712_DOMAIN_TYPEHASH,
    /// keccak256(name), keccak256(version), uint256(chainId), verifyingContract))</c>.
    /// </summary>
    /// <param name="name">The EIP-712 domain name.</param>
    /// <param name="version">The EIP-712 domain version.</param>
    /// <param name="chainId">The chain ID to bind signatures to.</param>
    /// <param name="verifyingContract">The 20-byte address that verifies the signature.</param>
    /// <returns>The 32-byte domain separator.</returns>
    public static byte[] DomainSeparator(string name, string version, long chainId, byte[] verifyingContract)
    {
        if (verifyingContract.Length != 20)
        {
            throw new ArgumentException("verifyingContract must be a 20-byte address", nameof(verifyingContract));
        }

        // The buffer holds five 32-byte words: the type hash, the name hash, the version hash, the
        // chainId and the address.
        var domain = new byte[5 * 32];
        DomainTypeHash.CopyTo(domain, 0);
        Keccak256(Encoding.UTF8.GetBytes(name)).CopyTo(domain, 32);
        Keccak256(Encoding.UTF8.GetBytes(version)).CopyTo(domain, 64);
        // The chainId is written big-endian and right-aligned in word 3. A negative chainId would
        // make ToByteArrayUnsigned encode its magnitude.
        CopyTo32(BigInteger.ValueOf(chainId), domain, 96);
        // The 20-byte address is right-aligned in word 4, so it starts at byte 96 + 32 + 12 = 140,
        // leaving 12 zero bytes in front of it.
        verifyingContract.CopyTo(domain, 96 + 32 + 12);
        return Keccak256(domain);
    }

    /// <summary>
    /// The final EIP-712 signing digest: <c>keccak256(0x19 ‖ 0x01 ‖ domainSeparator ‖ structHash)</c>.
    /// </summary>
    /// <param name="domainSeparator">A 32-byte domain separator from <see cref="DomainSeparator"/>.</param>
    /// <param name="structHash">A 32-byte struct hash of the typed message being signed.</param>
    /// <returns>The 32-byte digest actually signed by the private key.</returns>
    public static byte[] TypedDataDigest(byte[] domainSeparator, byte[] structHash)
    {
        // The message is 66 bytes: 0x19 0x01, then the 32-byte separator at offset 2 and the
        // 32-byte struct hash at offset 34. Longer inputs would overflow the buffer and throw.
        var message = new byte[2 + 32 + 32];
        message[0] = 0x19;
        message[1] = 0x01;
        domainSeparator.CopyTo(message, 2);
        structHash.CopyTo(message, 34);
        return Keccak256(message);
    }

    /// <summary>Signs a 32-byte EIP-712 digest with a secp256k1 private key, normalizing to the canonical low-s form wallets expect.</summary>
    /// <param name="digest">The 32-byte digest to sign (e.g. from <see cref="TypedDataDigest"/>).</param>
    /// <param name="privateKeyHex">Hex-encoded secp256k1 private key, optionally <c>0x</c>-prefixed.</param>
    /// <param name="exchangeLabel">Short label of the originating exchange, used in error messages only.</param>
    /// <returns>The recoverable signature, with <c>S &lt;= order/2</c>.</returns>
    public static EthereumSignature SignDigest(byte[] digest, string privateKeyHex, string exchangeLabel)
    {
        var privateKey = ParsePrivateKey(privateKeyHex, exchangeLabel);
        var keyParameters = new ECPrivateKeyParameters(privateKey, Domain);
        // RFC 6979 deterministic k is used, so the same key and digest always give the same r and
        // s.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, keyParameters);
        var rs = signer.GenerateSignature(digest);
        var r = rs[0];
        var s = rs[1];
        // s must be flipped before recovery, because the recovery id depends on which s is used.
        if (s.CompareTo(HalfOrder) > 0)
        {
            s = Curve.N.Subtract(s);
        }

        // The recovery id is not returned by the signer. Each candidate is tried and kept only if
        // it recovers the signer's own public key.
        var expectedPublic = Curve.G.Multiply(privateKey).Normalize();
        var recovery = -1;
        // Only ids 0 and 1 are tried, so the case where r + n would be the x coordinate is never
        // produced here. V is always 27 or 28.
        for (var i = 0; i < 2; i++)
        {
            var candidate = RecoverPublicKey(digest, r, s, i);
            if (candidate is not null && candidate.Equals(expectedPublic))
            {
                recovery = i;
                break;
            }
        }

        if (recovery < 0)
        {
            throw new InvalidOperationException(exchangeLabel + " could not determine a recoverable signature.");
        }

        return new EthereumSignature(r, s, 27 + recovery);
    }

    /// <summary>
    /// Derives the Ethereum address corresponding to a secp256k1 private key.
    /// </summary>
    /// <param name="privateKeyHex">Hex-encoded secp256k1 private key, optionally <c>0x</c>-prefixed.</param>
    /// <param name="exchangeLabel">Short label of the originating exchange, used in error messages only.</param>
    /// <returns>The signing wallet's address as a <c>0x</c>-prefixed lowercase 40-hex-char string.</returns>
    public static string AddressFromPrivateKey(string privateKeyHex, string exchangeLabel)
    {
        var privateKey = ParsePrivateKey(privateKeyHex, exchangeLabel);
        // The uncompressed encoding is 0x04 followed by 64 bytes of X and Y. The prefix byte is
        // dropped before hashing.
        var publicBytes = Curve.G.Multiply(privateKey).Normalize().GetEncoded(false);
        var hash = Keccak256(publicBytes[1..].ToArray());
        // The address is the last 20 bytes of the 32-byte hash, taken from offset 12.
        return "0x" + Convert.ToHexString(hash.AsSpan(12)).ToLowerInvariant();
    }

    /// <summary>Parses a <c>0x</c>-prefixed or bare 20-byte hex Ethereum address.</summary>
    /// <param name="address">The hex-encoded address to parse.</param>
    /// <returns>The address's 20 raw bytes.</returns>
    /// <exception cref="FormatException">
    /// <paramref name="address"/> isn't exactly 40 hex characters once any <c>0x</c> prefix is stripped.
    /// </exception>
    public static byte[] AddressBytes(string address)
    {
        var trimmed = address.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[2..];
        }

        // Checks that the input is exactly 40 hex digits, so Convert.FromHexString always yields
        // 20 bytes.
        if (trimmed.Length != 40 || !trimmed.All(Uri.IsHexDigit))
        {
            throw new FormatException("Invalid Ethereum address.");
        }

        return Convert.FromHexString(trimmed);
    }

    /// <summary>Parses a <c>0x</c>-prefixed or bare 32-byte secp256k1 private key hex string into a value in <c>[1, n-1]</c>.</summary>
    /// <param name="privateKeyHex">The hex-encoded private key.</param>
    /// <param name="exchangeLabel">Short label of the originating exchange, used in error messages only.</param>
    /// <returns>The parsed private key as a <see cref="BigInteger"/>.</returns>
    /// <exception cref="FormatException">
    /// <paramref name="privateKeyHex"/> isn't exactly 64 hex characters once any <c>0x</c> prefix is stripped,
    /// or the decoded value is outside <c>[1, curve order - 1]</c>.
    /// </exception>
    public static BigInteger ParsePrivateKey(string privateKeyHex, string exchangeLabel)
    {
        var trimmed = privateKeyHex.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[2..];
        }

        if (trimmed.Length != 64 || !trimmed.All(Uri.IsHexDigit))
        {
            throw new FormatException(exchangeLabel + " private key must be 32-byte hex.");
        }

        // The sign argument of 1 makes the bytes read as an unsigned magnitude, so a leading high
        // bit does not produce a negative key.
        var key = new BigInteger(1, Convert.FromHexString(trimmed));
        // A zero key, or one at or above the curve order, is rejected. Only keys in [1, n-1] are
        // accepted.
        if (key.SignValue <= 0 || key.CompareTo(Curve.N) >= 0)
        {
            throw new FormatException(exchangeLabel + " private key is not valid for secp256k1.");
        }

        return key;
    }

    private static ECPoint? RecoverPublicKey(byte[] digest, BigInteger r, BigInteger s, int recoveryBit)
    {
        var order = Curve.N;
        // Recovery ids 2 and 3 would add n to r. Since ids here are only 0 or 1, recoveryBit / 2
        // is always 0.
        var x = r.Add(BigInteger.ValueOf(recoveryBit / 2).Multiply(order));
        var field = ((FpCurve)Curve.Curve).Q;
        // An x at or above the field prime is not a valid coordinate, so no point can be
        // recovered.
        if (x.CompareTo(field) >= 0)
        {
            return null;
        }

        ECPoint? point;
        try
        {
            var encoded = new byte[33];
            // The compressed prefix 0x02 or 0x03 selects even or odd Y from the low recovery bit.
            encoded[0] = (byte)(0x02 + (recoveryBit & 1));
            CopyTo32(x, encoded, 1);
            point = Curve.Curve.DecodePoint(encoded);
        }
        catch (ArgumentException)
        {
            // DecodePoint throws when x has no point on the curve. That case is treated as a
            // non-matching candidate.
            return null;
        }

        // Rejects any point whose order is not n.
        if (!point.Multiply(order).IsInfinity)
        {
            return null;
        }

        var e = new BigInteger(1, digest);
        var minusE = BigInteger.Zero.Subtract(e).Mod(order);
        var inverseR = r.ModInverse(order);
        var u1 = inverseR.Multiply(s).Mod(order);
        var u2 = inverseR.Multiply(minusE).Mod(order);
        // This computes Q = r^-1 (s·R − e·G), written as u2·G + u1·R.
        return ECAlgorithms.SumOfTwoMultiplies(Curve.G, u2, point, u1).Normalize();
    }

    internal static void CopyTo32(BigInteger value, byte[] destination, int offset)
    {
        var bytes = value.ToByteArrayUnsigned();
        // An oversized value throws rather than spilling past the 32-byte slot.
        if (bytes.Length > 32)
        {
            throw new InvalidOperationException("Cryptographic value is larger than 32 bytes.");
        }

        bytes.CopyTo(destination, offset + 32 - bytes.Length);
    }
}

using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Soltetor.Core;

/// <summary>
/// The primitives the library builds on: SHA-256, HMAC, HKDF and ChaCha20-Poly1305 from .NET,
/// Ed25519 and X25519 from BouncyCastle. Every failure is a <see cref="CryptographicException"/>.
/// </summary>
public static class Crypto
{
    public static byte[] RandomBytes(int count) => RandomNumberGenerator.GetBytes(count);

    /// <summary>
    /// Parts are hashed back to back with nothing between them, so ("ab", "c") and ("a", "bc") give
    /// the same digest.
    /// </summary>
    public static byte[] Sha256(params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) hash.AppendData(p);
        return hash.GetHashAndReset();
    }

    public static byte[] HmacSha256(byte[] key, params byte[][] parts)
    {
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
        foreach (var p in parts) hmac.AppendData(p);
        return hmac.GetHashAndReset();
    }

    /// <summary>
    /// SHA-256 HKDF yields at most 255 × 32 = 8160 bytes; a longer length makes .NET throw.
    /// </summary>
    public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int length = 32) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, salt, info);

    public static byte[] Ed25519PublicKey(byte[] seed)
    {
        Check(seed, Ed25519.SecretKeySize);
        var pub = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(seed, 0, pub, 0);
        return pub;
    }

    public static byte[] Sign(byte[] seed, byte[] data)
    {
        Check(seed, Ed25519.SecretKeySize);
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(seed, 0, data, 0, data.Length, sig, 0);
        return sig;
    }

    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        // A null or wrongly sized key or signature gives false rather than an exception, and so
        // does anything thrown while checking.
        if (publicKey?.Length != Ed25519.PublicKeySize || signature?.Length != Ed25519.SignatureSize) return false;
        try { return Ed25519.Verify(signature, 0, publicKey, 0, data, 0, data.Length); }
        catch (Exception) { return false; }
    }

    public static byte[] X25519NewPrivate()
    {
        var key = new byte[X25519.ScalarSize];
        X25519.GeneratePrivateKey(new Org.BouncyCastle.Security.SecureRandom(), key);
        return key;
    }

    public static byte[] X25519Public(byte[] privateKey)
    {
        Check(privateKey, X25519.ScalarSize);
        var pub = new byte[X25519.PointSize];
        X25519.GeneratePublicKey(privateKey, 0, pub, 0);
        return pub;
    }

    public static byte[] X25519Agree(byte[] privateKey, byte[] publicKey)
    {
        Check(privateKey, X25519.ScalarSize);
        Check(publicKey, X25519.PointSize);
        var shared = new byte[X25519.PointSize];
        // BouncyCastle reports false when the computed secret is all zero, which a small-order
        // peer point produces.
        if (!X25519.CalculateAgreement(privateKey, 0, publicKey, 0, shared, 0))
            throw new CryptographicException("No shared secret");
        return shared;
    }

    /// <summary>IETF ChaCha20-Poly1305; the result is the ciphertext followed by the 16-byte tag.</summary>
    public static byte[] ChaChaSeal(byte[] key, byte[] nonce, byte[] plain, byte[]? ad = null)
    {
        // The tag follows the ciphertext, so 100 bytes in give 116 out.
        var output = new byte[plain.Length + 16];
        using var aead = new ChaCha20Poly1305(key);
        aead.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length), ad);
        return output;
    }

    public static byte[] ChaChaOpen(byte[] key, byte[] nonce, byte[] sealedBytes, byte[]? ad = null)
    {
        // Anything shorter cannot hold the tag, and exactly 16 bytes opens to an empty plaintext.
        // A wrong key, nonce, tag or ad makes Decrypt throw.
        if (sealedBytes.Length < 16) throw new CryptographicException("Too short");
        var plain = new byte[sealedBytes.Length - 16];
        using var aead = new ChaCha20Poly1305(key);
        aead.Decrypt(nonce, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length), plain, ad);
        return plain;
    }

    static void Check(byte[] key, int length)
    {
        // Null fails the pattern, so it gets the same exception as a wrong length.
        if (key is not { } k || k.Length != length) throw new CryptographicException("Bad key length");
    }
}

/*
 * Runs a Noise XX handshake over X25519, ChaCha20-Poly1305 and SHA-256, then yields the transport
 * ciphers. NoiseHandshake keeps a running hash and a chaining key. Public keys and ciphertexts are
 * mixed into the hash, and each DH result goes through Hkdf2 into the chaining key, replacing the
 * handshake CipherState. Calls must alternate: Write, Read, Write for the initiator and Read,
 * Write, Read for the responder, and any other order throws. After the third message, Split turns
 * the chaining key into a send and a receive cipher.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Soltetor.Core.Session;

/// <summary>
/// Deriving from IOException lets handshake and decryption failures be caught together with other
/// stream errors.
/// </summary>
public sealed class NoiseException(string message) : System.IO.IOException(message);

/// <summary>
/// Noise_XX_25519_ChaChaPoly_SHA256.
/// </summary>
public static class Noise
{
    public const int KeyLength = 32;
    public const int TagLength = 16;

    /// <summary>
    /// The name is exactly 32 bytes, the SHA-256 length, so it serves directly as the initial hash
    /// and chaining key.
    /// </summary>
    public static readonly byte[] ProtocolName = Enc.Utf8("Noise_XX_25519_ChaChaPoly_SHA256");
    /// <summary>
    /// Mixed into the hash at construction. A different prologue on the peer makes the hashes
    /// diverge, so the first authenticated decryption fails.
    /// </summary>
    public static readonly byte[] Prologue = Enc.Utf8("SOLTETOR/0");

    /// <summary>HKDF with two outputs (no info) over HMAC-SHA256.</summary>
    public static (byte[] C1, byte[] C2) Hkdf2(byte[] chainingKey, byte[] ikm)
    {
        // c1 is HMAC of the temp key over byte 1. c2 chains c1 with byte 2, giving two independent
        // 32-byte outputs.
        var temp = Crypto.HmacSha256(chainingKey, ikm);
        var c1 = Crypto.HmacSha256(temp, [1]);
        var c2 = Crypto.HmacSha256(temp, c1, [2]);
        return (c1, c2);
    }

    public static byte[] Dh(byte[] privateKey, byte[] publicKey) => Crypto.X25519Agree(privateKey, publicKey);
}

/// <summary>
/// AEAD state with a little-endian 64-bit counter, zero-padded to 12 bytes.
/// </summary>
public sealed class CipherState(byte[]? key = null)
{
    /// <summary>
    /// A null key makes Encrypt and Decrypt pass data through unchanged. This is how the first
    /// handshake payload travels before any MixKey.
    /// </summary>
    private readonly byte[]? _key = key;
    private ulong _nonce;

    /// <summary>
    /// The layout is four zero bytes, then the counter in little-endian order. For example, counter
    /// 1 gives 00 00 00 00 01 00 00 00 00 00 00 00.
    /// </summary>
    private byte[] NonceBytes()
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), _nonce);
        return n;
    }

    public byte[] Encrypt(byte[] ad, byte[] plaintext)
    {
        if (_key is null) return plaintext;
        var ciphertext = Crypto.ChaChaSeal(_key, NonceBytes(), plaintext, ad);
        // The counter advances only after a successful seal, so sender and receiver stay in step
        // only while every message is opened in order.
        _nonce++;
        return ciphertext;
    }

    public byte[] Decrypt(byte[] ad, byte[] ciphertext)
    {
        if (_key is null) return ciphertext;
        // Input shorter than the tag cannot carry one, so it is rejected before ChaCha runs.
        if (ciphertext.Length < Noise.TagLength) throw new NoiseException("Message too short");
        try
        {
            var plaintext = Crypto.ChaChaOpen(_key, NonceBytes(), ciphertext, ad);
            _nonce++;
            return plaintext;
        }
        catch (CryptographicException)
        {
            throw new NoiseException("Decryption failed");
        }
    }
}

/// <summary>
/// The XX handshake: three messages.
/// </summary>
public sealed class NoiseHandshake
{
    private readonly byte[] _staticPrivate;
    private readonly byte[] _ephemeralPrivate;
    private readonly byte[] _staticPublic;
    private readonly byte[] _ephemeralPublic;

    private byte[] _h = (byte[])Noise.ProtocolName.Clone();
    private byte[] _ck;
    private CipherState _cipher = new();
    private byte[]? _re;
    /// <summary>
    /// Counts the handshake messages processed, from 0 to 3. Each Write or Read branch is chosen by
    /// the role together with this value.
    /// </summary>
    private int _step;

    public NoiseHandshake(bool isInitiator, byte[] staticPrivate, byte[]? ephemeralPrivate = null)
    {
        IsInitiator = isInitiator;
        _staticPrivate = (byte[])staticPrivate.Clone();
        // An optional caller-supplied ephemeral key makes the handshake deterministic. Otherwise a
        // fresh key is generated.
        _ephemeralPrivate = ephemeralPrivate is not null ? (byte[])ephemeralPrivate.Clone() : Crypto.X25519NewPrivate();
        _staticPublic = Crypto.X25519Public(_staticPrivate);
        _ephemeralPublic = Crypto.X25519Public(_ephemeralPrivate);
        _ck = (byte[])_h.Clone();
        MixHash(Noise.Prologue);
    }

    public bool IsInitiator { get; }
    /// <summary>Set once the remote static key is known (i.e. after the second message for the initiator).</summary>
    public byte[]? RemoteStatic { get; private set; }
    public byte[] HandshakeHash => (byte[])_h.Clone();
    public bool IsComplete => _step == 3;

    private void MixHash(byte[] data) => _h = Crypto.Sha256(_h, data);

    /// <summary>
    /// A new CipherState starts at nonce 0 under the new key.
    /// </summary>
    private void MixKey(byte[] ikm)
    {
        var (ck, k) = Noise.Hkdf2(_ck, ikm);
        _ck = ck;
        _cipher = new CipherState(k);
    }

    private byte[] EncryptAndHash(byte[] p)
    {
        var c = _cipher.Encrypt(_h, p);
        MixHash(c);
        return c;
    }

    /// <summary>
    /// Hashes the ciphertext, not the plaintext, mirroring EncryptAndHash so both sides' hashes
    /// agree.
    /// </summary>
    private byte[] DecryptAndHash(byte[] c)
    {
        var p = _cipher.Decrypt(_h, c);
        MixHash(c);
        return p;
    }

    public byte[] WriteMessage(byte[] payload)
    {
        if (IsInitiator && _step == 0)
        {
            // First message: the ephemeral key is sent in clear. No key exists yet, so the payload
            // goes unencrypted but is still hashed.
            MixHash(_ephemeralPublic);
            _step = 1;
            return Enc.Concat(_ephemeralPublic, EncryptAndHash(payload));
        }
        if (!IsInitiator && _step == 1)
        {
            // Responder reply: ee from both ephemerals, then the static key is encrypted, then es
            // from the responder's static key and the initiator's ephemeral.
            var re = _re ?? throw new NoiseException("Wrong state");
            MixHash(_ephemeralPublic);
            MixKey(Noise.Dh(_ephemeralPrivate, re));
            var encS = EncryptAndHash(_staticPublic);
            MixKey(Noise.Dh(_staticPrivate, re));
            var encPayload = EncryptAndHash(payload);
            _step = 2;
            return Enc.Concat(_ephemeralPublic, encS, encPayload);
        }
        if (IsInitiator && _step == 2)
        {
            var re = _re ?? throw new NoiseException("Wrong state");
            // Initiator final: sends its static key encrypted, then se from its static key and the
            // responder's ephemeral.
            var encS = EncryptAndHash(_staticPublic);
            MixKey(Noise.Dh(_staticPrivate, re));
            var encPayload = EncryptAndHash(payload);
            _step = 3;
            return Enc.Concat(encS, encPayload);
        }
        throw new NoiseException("Wrong state");
    }

    public byte[] ReadMessage(byte[] message)
    {
        if (!IsInitiator && _step == 0)
        {
            if (message.Length < Noise.KeyLength) throw new NoiseException("Message too short");
            var re = message[..Noise.KeyLength];
            _re = re;
            MixHash(re);
            _step = 1;
            return DecryptAndHash(message[Noise.KeyLength..]);
        }
        if (IsInitiator && _step == 1)
        {
            // The minimum is 32 (ephemeral) + 32 + 16 (encrypted static) + 16 (payload tag) = 96
            // bytes.
            if (message.Length < 2 * Noise.KeyLength + 2 * Noise.TagLength) throw new NoiseException("Message too short");
            var re = message[..Noise.KeyLength];
            _re = re;
            MixHash(re);
            MixKey(Noise.Dh(_ephemeralPrivate, re));
            // Bytes 32 to 80 hold the responder's static key with its tag.
            var rs = DecryptAndHash(message[Noise.KeyLength..(Noise.KeyLength + Noise.KeyLength + Noise.TagLength)]);
            RemoteStatic = rs;
            MixKey(Noise.Dh(_ephemeralPrivate, rs));
            _step = 2;
            return DecryptAndHash(message[(Noise.KeyLength + Noise.KeyLength + Noise.TagLength)..]);
        }
        if (!IsInitiator && _step == 2)
        {
            // The minimum is 32 + 16 (encrypted static) + 16 (payload tag) = 64 bytes.
            if (message.Length < Noise.KeyLength + 2 * Noise.TagLength) throw new NoiseException("Message too short");
            var rs = DecryptAndHash(message[..(Noise.KeyLength + Noise.TagLength)]);
            RemoteStatic = rs;
            MixKey(Noise.Dh(_ephemeralPrivate, rs));
            _step = 3;
            return DecryptAndHash(message[(Noise.KeyLength + Noise.TagLength)..]);
        }
        throw new NoiseException("Wrong state");
    }

    /// <summary>The two transport ciphers, initiator sending on the first.</summary>
    public (CipherState Send, CipherState Recv) Split()
    {
        if (!IsComplete) throw new NoiseException("Handshake not complete");
        // Expands with empty input. The initiator sends on k1, which the responder uses to
        // receive.
        var (k1, k2) = Noise.Hkdf2(_ck, []);
        var c1 = new CipherState(k1);
        var c2 = new CipherState(k2);
        return IsInitiator ? (c1, c2) : (c2, c1);
    }
}

using Soltetor.Core.Identity;

namespace Soltetor.Core.Session;

/// <summary>
/// The 96-byte handshake payload: the identity key, then a signature over a
/// fixed context and the sender's Noise static key.
/// </summary>
public static class IdentityProof
{
    private static readonly byte[] Context = Enc.Utf8("SOLTETOR-NOISE-v0");
    public const int Length = 96;

    /// <summary>
    /// The signature binds the identity key to the Noise static key, so the proof cannot be moved
    /// to another session key.
    /// </summary>
    public static byte[] Make(Identity.Identity identity) => Enc.Concat(
        identity.PublicKey,
        identity.Sign(Enc.Concat(Context, identity.AgreementPublicKey)));

    /// <summary>The verified identity key, or null.</summary>
    public static byte[]? Verify(byte[] payload, byte[] noiseStatic)
    {
        // The length check assumes a 32-byte key followed by a 64-byte signature.
        if (payload.Length != Length) return null;
        var identityKey = payload[..32];
        // noiseStatic should be the peer's RemoteStatic, so the proof checks against the key that
        // actually took part in the handshake.
        return Crypto.Verify(identityKey, Enc.Concat(Context, noiseStatic), payload[32..]) ? identityKey : null;
    }
}

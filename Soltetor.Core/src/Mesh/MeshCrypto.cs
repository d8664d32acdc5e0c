namespace Soltetor.Core.Mesh;

using System.Security.Cryptography;
using Identity;

// Private packets: ephemeral X25519 + HKDF + ChaCha20-Poly1305
// (soltetor-noise.md: E → E,ES; one-way N pattern, 48 bytes of overhead).
public static class MeshCrypto
{
    // Info for key derivation; includes the sender (so there are no
    // identical keys across packets) and the recipient (so a private
    // packet cannot be redirected).
    public static byte[] Info(byte[] sender, SoltetorId to) =>
        Enc.Concat(MeshPacket.Context, sender, System.Text.Encoding.ASCII.GetBytes(to.Raw));

    // Payload = ephemeral public + sealed(plaintext)
    public static byte[] Seal(byte[] plaintext, byte[] recipientAgreementKey,
        SoltetorId recipient, byte[] sender, byte[] packetId,
        byte[]? ephemeral = null /* test override */)
    {
        // A fresh ephemeral key per packet; the override exists only to make tests repeatable.
        var priv = ephemeral ?? Crypto.X25519NewPrivate();
        var shared = Crypto.X25519Agree(priv, recipientAgreementKey);
        // The packet id is the HKDF salt, so each packet gets its own key; this is what makes the
        // all-zero nonce below usable.
        var key = Crypto.Hkdf(shared, packetId, Info(sender, recipient));
        // Output is the 32-byte ephemeral public key followed by ciphertext with its 16-byte tag,
        // 48 bytes more than the plaintext.
        return Enc.Concat(Crypto.X25519Public(priv),
            Crypto.ChaChaSeal(key, new byte[12], plaintext));
    }

    // null: not addressed to us or the data is damaged
    public static byte[]? Open(byte[] payload, Soltetor.Core.Identity.Identity identity,
        byte[] sender, byte[] packetId)
    {
        // Shorter than the ephemeral key plus tag cannot be a sealed payload.
        if (payload.Length < 32 + 16) return null;
        try
        {
            var shared = Crypto.X25519Agree(identity.AgreementPrivateKey,
                payload[..32]);
            var key = Crypto.Hkdf(shared, packetId,
                Info(sender, identity.Id));
            return Crypto.ChaChaOpen(key, new byte[12], payload[32..]);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

/*
 * Builds, signs, serialises and parses mesh packets made of a fixed 65-byte header, the payload
 * and a 64-byte signature. The header holds version byte 1, the type, the TTL, an 8-byte id, an
 * 8-byte big-endian timestamp, the 32-byte sender key, a 12-byte ASCII recipient (all zeros when
 * there is none) and a 2-byte big-endian payload length. Make signs the output of Body through
 * SigningBytes, Encoded rebuilds the same bytes from the fields, and Parse checks shape and
 * signature before reading any field. The signature covers the header with the TTL byte zeroed, so
 * WithTtl can pass on a copy that keeps the original signature.
 */
namespace Soltetor.Core.Mesh;

using System.Buffers.Binary;
using System.Text;
using Chat;
using Identity;

// A Noise-ish packet of the internet mesh, version 0
// (soltetor-noise.md). Radio would have replaced the signature with a full
// Noise handshake; here keys come from the announce — trust on first use,
// signed by the author's Ed25519 — and signatures travel separately
// outside the id, which lets a relay lower the TTL without invalidating
// anything.
public sealed class MeshPacket
{
    public const int Announce = 1;
    public const int Private = 2;
    public const int DefaultTtl = 7;
    public const int MaxSize = 4096;
    internal static readonly byte[] Context = Enc.Utf8("SOLTETOR-MESH-v0");
    const int Header = 65;

    MeshPacket(int type, int ttl, byte[] id, long ts, byte[] sender,
        SoltetorId? to, byte[] payload, byte[] sig)
    {
        Type = type;
        Ttl = ttl;
        Id = id;
        Ts = ts;
        Sender = sender;
        To = to;
        Payload = payload;
        Sig = sig;
    }

    public int Type { get; }
    public int Ttl { get; }
    public byte[] Id { get; }
    public long Ts { get; }
    public byte[] Sender { get; }
    public SoltetorId? To { get; }
    public byte[] Payload { get; }
    public byte[] Sig { get; }

    // The id is derived from the sender key — no separate identity layer
    public SoltetorId SenderId => SoltetorId.FromPublicKey(Sender);
    public string IdKey => Enc.Hex(Id);
    /// <summary>
    /// Re-serialised from the fields on every access, not cached.
    /// </summary>
    public byte[] Encoded => Enc.Concat(Body(Type, Ttl, Id, Ts, Sender, To, Payload), Sig);

    public MeshPacket WithTtl(int ttl) =>
        new(Type, ttl, Id, Ts, Sender, To, Payload, Sig);

    public static MeshPacket Make(int type, Soltetor.Core.Identity.Identity identity, SoltetorId? to,
        byte[] payload, byte[]? id = null, long? ts = null, int ttl = DefaultTtl)
    {
        // The default id is 8 random bytes, matching the id field width, and the default timestamp
        // is the current millisecond clock.
        var packetId = id ?? Crypto.RandomBytes(8);
        var stamp = ts ?? Rules.NowMs();
        var body = Body(type, ttl, packetId, stamp, identity.PublicKey, to, payload);
        return new MeshPacket(type, ttl, packetId, stamp, identity.PublicKey, to, payload,
            identity.Sign(SigningBytes(body)));
    }

    // Defensive parsing of network bytes; null on any sign of damage
    public static MeshPacket? Parse(byte[] data)
    {
        // The smallest valid packet is 129 bytes: the header plus the signature with an empty
        // payload.
        if (data.Length < Header + 64 || data.Length > MaxSize) return null;
        if (data[0] != 1) return null;
        var type = data[1];
        if (type != Announce && type != Private) return null;
        // The declared length must account for every byte. For example, a 10-byte payload requires
        // a data length of exactly 65 + 10 + 64 = 139, so trailing or missing bytes fail.
        var length = (data[63] << 8) | data[64];
        if (data.Length != Header + length + 64) return null;

        var payload = data[Header..(Header + length)];
        var sig = data[^64..];
        var sender = data[19..51];
        // The signature is checked against the sender key carried in the packet itself, before the
        // recipient is parsed.
        if (!Crypto.Verify(sender, SigningBytes(data[..^64]), sig))
            return null;

        var recipient = data[51..63];
        SoltetorId? to = null;
        // All zeros means no recipient. Otherwise the 12 bytes must be ASCII and must equal the
        // parsed id's Raw form exactly, so any other spelling of the same id is rejected.
        if (!recipient.All(b => b == 0))
        {
            if (recipient.Any(b => b > 127)) return null;
            var text = Encoding.ASCII.GetString(recipient);
            var id = SoltetorId.Parse(text);
            if (id is null || id.Value.Raw != text) return null;
            to = id;
        }

        // The TTL byte is taken as it stands, because the signature does not cover it.
        return new MeshPacket(type, data[2], data[3..11],
            BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(11, 8)),
            sender, to, payload, sig);
    }

    static byte[] Body(int type, int ttl, byte[] id, long ts, byte[] sender,
        SoltetorId? to, byte[] payload)
    {
        var body = new byte[Header + payload.Length];
        body[0] = 1;
        body[1] = (byte)type;
        body[2] = (byte)ttl;
        id.CopyTo(body, 3);
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(11, 8), ts);
        sender.CopyTo(body, 19);
        if (to is { } t)
            Encoding.ASCII.GetBytes(t.Raw).CopyTo(body, 51);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(63, 2), (ushort)payload.Length);
        payload.CopyTo(body, Header);
        return body;
    }

    static byte[] SigningBytes(byte[] body)
    {
        var copy = (byte[])body.Clone();
        // Zeroing the TTL here keeps signatures valid when the TTL is lowered. The Context prefix
        // keeps these signatures distinct from anything else signed with the same key.
        copy[2] = 0;
        return Enc.Concat(Context, copy);
    }
}

using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Soltetor.Core.Mesh;

namespace Soltetor.Core.Internet;


/// <summary>
/// The doorbell on messages. You send a <c>MeshPacket</c> to a stranger's address over
/// https and they find it later: their app asks a Worker for whatever is waiting for
/// them, when they open it (<c>docs/INBOX.md</c>).
///
/// This is only the keeping: box ids, the proof that answers the server's nonce, and
/// the address the inbox is spoken to at.
/// </summary>
public static class Inbox
{
    /// <summary>The doorbell used when no other is set.</summary>
    public const string DefaultServer = "https://soltetor-doorbell.example";

    /// <summary>How long the worker keeps a packet, counted from when it arrived.</summary>
    public const long KeepDays = 7;
    /// <summary>
    /// One day past the keep window, in milliseconds: 8 days is 691,200,000 ms, so a packet the
    /// worker still holds on its last day is never counted too old.
    /// </summary>
    public const long MaxAgeMs = (KeepDays + 1) * 24 * 3600 * 1000;

    /// <summary>The longest box, in base64 characters, that is read as a packet.</summary>
    public const int MaxBox = 5464;

    /// <summary>
    /// The box an agreement gets its mail in, from the 32-byte key both sides agreed.
    /// The first 16 bytes of its SHA-256 is 32 hex characters, the same shape as a
    /// group's id.
    /// </summary>
    public static string Id(byte[] agreementKey) =>
        Enc.Hex(Crypto.Sha256(IdContext, agreementKey)[..16]);

    private static readonly byte[] IdContext = Enc.Utf8("SOLTETOR-INBOX-v0");
    private static readonly byte[] AuthContext = Enc.Utf8("SOLTETOR-INBOX-AUTH-v0");

    /// <summary>Proof of being the one who agreed, answering the server's nonce.</summary>
    public static byte[] Proof(byte[] nonce, byte[] serverKey, byte[] agreementPrivateKey)
    {
        byte[] shared;
        // Any other failure from the agreement is rethrown as a CryptographicException, so callers
        // catch one type for "no proof".
        try { shared = Crypto.X25519Agree(agreementPrivateKey, serverKey); }
        catch (Exception e) when (e is not CryptographicException) { throw new CryptographicException("No shared secret", e); }
        // An all-zero agreement comes from a server key that shares nothing with ours; an HMAC
        // keyed on it would prove nothing, so it is refused like a failed agreement.
        if (shared.All(b => b == 0)) throw new CryptographicException("No shared secret");
        return Crypto.HmacSha256(shared, AuthContext, nonce);
    }

    /// <summary>
    /// That server's URL, or null when it is no address: an inbox is spoken to over TLS,
    /// so an `http` one is accepted only when it points at this very machine.
    /// </summary>
    public static Uri Base(string? address)
    {
        if (address == null || !Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host)) return null;
        // The `or` binds inside the `is`, so plain http passes only for the loopback host names;
        // any other host must be https.
        if (uri.Scheme != "https"
            && !(uri.Scheme == "http" && uri.Host is "127.0.0.1" or "localhost")) return null;
        return uri;
    }

    public static Uri Url(Uri server, string inbox)
    {
        var builder = new UriBuilder(server)
        {
            Scheme = server.Scheme == "https" ? "wss" : "ws",
            Path = server.AbsolutePath.TrimEnd('/') + "/inbox/" + inbox,
        };
        // Dropping a default port keeps it out of the URL text, so the same server always yields
        // the same address.
        if (builder.Uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }

    /// <summary>
    /// The id an item is filed under: the first 16 bytes of the SHA-256 of its box, as hex.
    /// </summary>
    public static string ItemId(string box) =>
        Enc.Hex(Crypto.Sha256(Enc.Utf8(box))[..16]);
}

// ---- src/Soltetor.Core/Internet/FarPacket.cs ----
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Mesh;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// An ordinary message, carried to one person who is not there. The outermost
/// layer, which is what lets it go over the internet and still not be about
/// anyone's network: the path it travels is ciphertext to everything in it,
/// and the addresses it carries are the two people's, not anyone's about the
/// other.
///
/// Far delivery is a kind of Soltetor packet, because it has to be: whatever
/// carries the connection afterwards is a Soltetor connection, and whatever
/// decides what is private is the same packet format.
public static class FarPacket
{
    /// The largest encoded message one Far packet carries. Everything else
    /// about a message can be somewhere else; it has to fit.
    public const int MaxMessageSize = 3600;

    /// How long a Far packet stays fresh: fifteen minutes.
    internal const long MaxAgeMs = 15L * 60 * 1000;

    /// <summary>
    /// This is a day number since the epoch, not a date: 172,800,000 ms / 86,400,000 = day 2, so
    /// the value changes once at each UTC midnight.
    /// </summary>
    public static long Day(long? nowMs = null) => (nowMs ?? Rules.NowMs()) / SoltetorDirectory.RepublishAfterMs;

    public static MeshPacket Seal(
        SessionMessage message, Identity.Identity identity,
        SoltetorId recipient, byte[] agreementKey, long? nowMs = null)
    {
        // The eight random bytes go into both the seal and the packet Id, and Open passes
        // packet.Id back in; the seal and the packet have to be given the same value.
        var packetId = Crypto.RandomBytes(8);
        var sealed_ = MeshCrypto.Seal(SessionMessage.Encode(message), agreementKey, recipient,
            identity.PublicKey, packetId);
        return MeshPacket.Make(PacketType.FarMessage, identity, recipient, sealed_, packetId,
            nowMs ?? Rules.NowMs());
    }

    /// What one of these carries.
    ///
    /// Every one of them is an ordinary message that is addressed to one
    /// person, and every one of them is a thing that is addressed to one
    /// person already when it travels the mesh: so nothing about it could
    /// be wrong to do because it goes over the internet.
    public static SessionMessage? Open(
        MeshPacket packet, Identity.Identity identity, long? nowMs = null,
        long maxAgeMs = MaxAgeMs)
    {
        var message = OpenAny(packet, identity, nowMs, maxAgeMs);
        // Anything that opens but is not a Far kind comes back as null, exactly like a forged
        // packet, so callers cannot tell the two apart.
        return message is null || !IsFarAwayKind(message) ? null : message;
    }

    /// Every ordinary kind, whether it is Far's or not. Internal on purpose: the
    /// public Open exists so that nothing that is not Far travelling through here
    /// is treated as Far, and the paths that legitimately carry everything else
    /// take their filtering from what they themselves will accept.
    internal static SessionMessage? OpenAny(
        MeshPacket packet, Identity.Identity identity, long? nowMs, long maxAgeMs)
    {
        if (packet.Type != PacketType.FarMessage) return null;
        // Addressed checks come before freshness and decryption, so packets meant for others cost
        // no crypto.
        if (packet.To != identity.Id) return null;
        // A packet signed by our own key is dropped, so our own sends echoed back are never
        // delivered to us.
        if (packet.Sender.AsSpan().SequenceEqual(identity.PublicKey)) return null;
        // Fresh: or a path could keep a message for days and hand it to the
        // recipient as though it had just been sent, for something whose whole
        // event is about the time.
        if (!IsFresh(packet, nowMs ?? ClockOffset.NowMs(), maxAgeMs)) return null;

        var inner = MeshCrypto.Open(packet.Payload, identity, packet.Sender, packet.Id);
        if (inner == null) return null;

        try
        {
            var message = SessionMessage.Decode(inner);
            // A kind this build cannot decode is dropped rather than delivered as Unknown, and a
            // decode that throws is dropped the same way.
            return message is SessionMessage.Unknown ? null : message;
        }
        catch { return null; }
    }

    public static bool IsFarAwayKind(SessionMessage m) => m is
        SessionMessage.Text or SessionMessage.Ack or SessionMessage.Delete or
        SessionMessage.Call or
        // The contact-request handshake, so Friend Requests really do work for
        // someone who does not share a network with you too.
        SessionMessage.ChatRequest or SessionMessage.ChatAccept or
        SessionMessage.ChatDecline or
        // A group's admin commands, so the people who do share a network can change a group
        // along with the ones who are carrying it over the internet, and everyone ends up
        // reading the same group.
        SessionMessage.GroupState or
        // Changes to a shared folder.
        SessionMessage.FolderOps or
        // Calling someone who does not share a network with you: the ring that
        // wakes their phone, the presence, the locator, and the setup.
        SessionMessage.Ring or SessionMessage.Typing or SessionMessage.Presence or
        SessionMessage.Pin or SessionMessage.Rtc or
        SessionMessage.Reaction or SessionMessage.Edit or
        SessionMessage.Left or SessionMessage.Buzz or
        SessionMessage.Contact or SessionMessage.Location;

    /// The same message, sized for the internet that usually carries a Far one. A
    /// link preview's picture is dropped first, because the picture is most of one, and the
    /// whole preview only when that is still not enough; the wording itself is always kept.
    public static SessionMessage ForFar(SessionMessage message)
    {
        // Only a Text with a preview can be shrunk. Any other message that does not fit comes back
        // unchanged, so the caller still has to check Fits.
        if (message is not SessionMessage.Text text) return message;
        if (text.Preview is null) return message;
        if (Fits(message)) return message;

        var withoutImage = text with { Preview = text.Preview.WithoutImage };
        // Once the preview is gone, the result is not checked again; long wording alone can still
        // exceed MaxMessageSize.
        return Fits(withoutImage) ? withoutImage : text with { Preview = null };
    }

    /// Whether a message fits one Far packet once encoded.
    public static bool Fits(SessionMessage m)
    {
        // A message that fails to encode counts as not fitting instead of throwing.
        try { return SessionMessage.Encode(m).Length <= MaxMessageSize; }
        catch { return false; }
    }

    /// Within the fresh window: once the path has held a message for fifteen
    /// minutes (or the longer age asked for) it stops being delivered as one.
    public static bool IsFresh(MeshPacket packet, long nowMs, long maxAgeMs)
    {
        var age = nowMs - packet.Ts;
        // Clock skew is allowed up to 15 minutes into the future. A maxAgeMs below MaxAgeMs is
        // raised to it, so the window can only widen: with maxAgeMs 60,000, the limit is still
        // 900,000.
        return age > -MaxAgeMs && age < Math.Max(maxAgeMs, MaxAgeMs);
    }
}

// ---- src/Soltetor.Core/Internet/FarCard.cs ----
using System.Text;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Mesh;

namespace Soltetor.Core.Internet;

/// Who you are, sent to one specific person who is not there.
///
/// This is the single feature that makes Soltetor work at all over the
/// internet, and it is small: nothing is stored.
///
/// What was missing was never a server. You already have the person's
/// address, from their Transfer Page or from a shared folder. What you did NOT
/// have was their KEYS, and a key is all an address needs to be: the day a
/// key arrives, the whole rest of the app works with nothing else changing,
/// because it was always the key that was the address.
///
/// Everything else about delivery is unchanged: what goes there is a Soltetor
/// packet, with Soltetor's addresses.
///
/// == Why a card rather than the profile ==
///
/// A card is the same claim as a profile but checkable AT THE MOMENT OF
/// RECEIPT, with no call back to anyone or anywhere.
public static class FarCard
{
    /// The agreement key at the front of a card's payload.
    private const int KeyBytes = 32;

    /// <summary>
    /// The Id and PublicKey come from the packet's sender, not from the payload, so a card can only
    /// ever describe the key that sent it.
    /// </summary>
    public sealed record Card(SoltetorId Id, byte[] PublicKey, byte[] AgreementKey, string Name);

    /// A card, to one person who is not there right now.
    ///
    /// Sent UNCONDITIONALLY, which is the deliberate difference from the mesh's
    /// own card and needs to be seen as one: a local peer only gets your card
    /// when somebody asked, because it is already connected, and re-announcing
    /// costs air time that everyone shares. A far peer is never there, has no
    /// way to ask, and would otherwise never receive one at all, because there
    /// is nothing local to trigger the same exchange.
    public static MeshPacket Make(SoltetorId recipient, Identity.Identity identity, string name,
        long? nowMs = null)
    {
        // A name that fails validation is sent as empty, and the receiver then falls back to the
        // sender's ID display.
        var nameBytes = Encoding.UTF8.GetBytes(Profile.ValidatedName(name) ?? "");
        return MeshPacket.Make(
            PacketType.FarCard,
            identity,
            recipient,
            Enc.Concat(identity.AgreementPublicKey, nameBytes),
            null,
            nowMs ?? Rules.NowMs());
    }

    /// What a card packet is: them, their key, their name. `null` when it is
    /// not a card for this identity, is the sender's own, or is stale.
    public static Card? Open(
        MeshPacket packet, Identity.Identity identity, long? nowMs = null,
        long maxAgeMs = FarPacket.MaxAgeMs)
    {
        if (packet.Type != PacketType.FarCard) return null;
        if (packet.To != identity.Id) return null;
        if (packet.Sender.AsSpan().SequenceEqual(identity.PublicKey)) return null;
        // Exactly 32 bytes is a valid card with an empty name, which then displays as the ID.
        if (packet.Payload.Length < KeyBytes) return null;            // no key at all
        // Fresh, so that a path that stored this and handed it on a week later
        // is not believed.
        if (!FarPacket.IsFresh(packet, nowMs ?? ClockOffset.NowMs(), maxAgeMs)) return null;

        // A name that is too long to be a name is dropped rather than
        // cut: a truncated name is a lie about who someone is, which is a
        // worse thing to receive than none.
        var name = Profile.ValidatedName(Encoding.UTF8.GetString(packet.Payload,
                       KeyBytes, packet.Payload.Length - KeyBytes)) ?? packet.SenderId.Display;

        // Anything after the first 32 bytes is the name, so the key is taken as a fixed-length
        // prefix and is never length-checked beyond that.
        return new Card(packet.SenderId, packet.Sender,
            packet.Payload[..KeyBytes], name);
    }
}

/*
 * Converts one peer's advertisement to and from a DNS-SD TXT string map; FromTxt reads the keys
 * Txt writes and returns null on any failed check.
 */
using Soltetor.Core.Identity;

namespace Soltetor.Core.Nearby;

public sealed record NearbyAdvert(SoltetorId Id, byte[] PublicKey, string DisplayName, string? Device = null)
{
    public NearbyAdvert(Identity.Identity identity, Profile profile, string? device = null)
        : this(identity.Id, identity.PublicKey, profile.DisplayName, device) { }

    public IReadOnlyDictionary<string, string> Txt
    {
        get
        {
            var txt = new Dictionary<string, string>
            {
                ["v"] = "0",
                ["id"] = Id.Raw,
                ["k"] = Enc.B64Url(PublicKey),
                ["n"] = DisplayName,
            };
            // Optional: senders that predate it still parse.
            if (Device != null) txt["d"] = Device;
            return txt;
        }
    }

    /// <summary>
    /// Compares key bytes by content rather than array reference.
    /// </summary>
    public bool Equals(NearbyAdvert? other) =>
        other is not null && Id == other.Id && PublicKey.AsSpan().SequenceEqual(other.PublicKey)
        && DisplayName == other.DisplayName && Device == other.Device;

    /// <summary>
    /// Hashing Id alone agrees with Equals, since equal adverts share an Id.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();

    public static NearbyAdvert? FromTxt(IReadOnlyDictionary<string, string> txt)
    {
        if (txt.GetValueOrDefault("v") != "0") return null;
        if (SoltetorId.Parse(txt.GetValueOrDefault("id")) is not { } id) return null;
        var key = Wire.FromB64Url(txt.GetValueOrDefault("k"));
        // The key must be 32 bytes and pass id.Matches.
        if (key is null || key.Length != 32 || !id.Matches(key)) return null;
        var name = txt.GetValueOrDefault("n");
        if (name is null || Profile.ValidatedName(name) is not { } valid) return null;
        // An absent d is a device that predates it; a malformed one is ignored.
        var d = txt.GetValueOrDefault("d");
        // Stores the validated name; an invalid d becomes null rather than rejecting the advert.
        return new NearbyAdvert(id, key, valid, d is null ? null : DeviceInfo.IsValidId(d) ? d : null);
    }
}

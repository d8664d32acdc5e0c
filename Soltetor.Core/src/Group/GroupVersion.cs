using System.Linq;
using System.Text.Json.Serialization;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

/// <summary>One version of a group — a shared chat or a shared folder.</summary>
/// <remarks>Signed with the KTP signed-message wrapper by the version's creator, who must be
/// a member. <c>readonly</c> (when non-empty) names the members who may not write; omitted
/// means all writable. <c>ended</c> marks a closed group.
///
/// Groups and shared folders are one record:
/// <c>kind</c> discriminates — absent for a chat so every existing signature stays
/// valid, <c>"folder"</c> for a folder share — and an optional <c>photo</c>
/// descriptor for the group image. The descriptor is part of the signed bytes.</remarks>
[JsonConverter(typeof(GroupVersionConverter))]
public sealed record GroupVersion(string G, int V, string Name, string By,
    IReadOnlyList<GroupMember> Members, IReadOnlyList<string> Readonly, string Sig,
    string? Kind = null, bool? Ended = null, GroupPhoto? Photo = null)
{
    /// <summary>Maximum number of members in a group.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public const int MaxMembers = 256;
    /// <summary>The kind of a shared folder.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public const string FolderKind = "folder";
    /// <summary>Maximum UTF-8 member name length.</summary>
    private const int MaxMemberNameBytes = 32;

    /// <summary>The canonical signed bytes: <c>"SOLTETOR-GROUP-v0"</c> followed by the framed
    /// fields g, v, name, by, member count, each member's id key name role,
    /// [readonly n ids…], [kind], [ended], [photo].</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public byte[] SigningBytes
    {
        get
        {
            // Field order here is the signed order; reordering, or adding an entry for an unset
            // optional, changes the bytes and voids every existing signature.
            var fields = new List<string> { G, V.ToString(), Name, By, Members.Count.ToString() };
            foreach (var m in Members) fields.AddRange(new[] { m.Id, m.Key, m.Name, m.Role });
            // Readonly is null when no member is read-only; Make stores null rather than an empty
            // list, so an empty section is never signed and IsReadonlyWellFormed rejects an empty
            // list.
            if (Readonly is not null)
            {
                fields.Add("readonly");
                fields.Add(Readonly.Count.ToString());
                fields.AddRange(Readonly);
            }
            // The folder discriminator is appended ONLY for a non-chat, so the bytes of the
            // original chat construction — and every signature already on disk — are unchanged.
            if (Kind is not null) fields.AddRange(new[] { "kind", Kind });
            // Ended marks a closed group. Omitted for live versions so their
            // bytes stay exactly what v1 signed.
            if (IsEnded) fields.AddRange(new[] { "ended", "1" });
            // The photo fields carry no label, so the descriptor must stay last; any field added
            // later would otherwise be indistinguishable from photo data.
            if (Photo is { } photo) fields.AddRange(new[] { photo.ThBase64, photo.Sha256, photo.Size.ToString() });
            using var ms = new MemoryStream();
            ms.Write(Enc.Utf8("SOLTETOR-GROUP-v0"));
            // Each value is framed on its own, so adjacent fields such as a name and an id cannot
            // run together into the same bytes.
            foreach (var x in fields) Enc.Field(ms, x);
            return ms.ToArray();
        }
    }

    /// <summary>Structural validity (name of 1..64 bytes; distinct sorted well-keyed members). Signature is NOT checked.</summary>
    public bool IsWellFormed
    {
        get
        {
            var ids = Members.Select(m => m.Id).ToList();
            if (V < 1 || !GroupChain.IsValidGroupId(G) || Name.Trim() != Name
                || Chat.Rules.Utf8Length(Name) is < 1 or > 64) return false;
            // Members must already be in ordinal id order because the signed bytes follow list
            // order; a reordered but otherwise equal list would verify differently.
            if (Members.Count is < 1 or > MaxMembers || !ids.SequenceEqual(ids.Order(StringComparer.Ordinal)) || ids.Distinct().Count() != ids.Count
                || !Members.Any(m => m.IsAdmin)
                || !Members.All(m => m.Role is "admin" or "member")
                || !Members.All(m => m.SoltetorId is { } id && m.PublicKey is { Length: 32 } pk
                    && id.Matches(pk) && ValidatedMemberName(m.Name) == m.Name)
                || !IsReadonlyWellFormed) return false;
            // Only the original chat and a folder are concepts today; ended is
            // either true or absent.
            if ((Kind is not null && Kind != FolderKind) || Ended == false) return false;

            // A photo descriptor is optional; only one present and invalid rejects the version, so
            // a missing photo never fails this check.
            return Photo is not { IsValid: false };
        }
    }

    /// <summary>Voluntary close — a close is the same object with this bit and one increment.</summary>
    public bool IsEnded => Ended == true;

    /// <summary>True for a shared folder.</summary>
    public bool IsFolderShare => Kind == FolderKind;

    /// <summary>
    /// True when this version has the same TRUST STATE as <paramref name="previous"/> —
    /// the membership, name, read-only members, concept and the signed photo descriptor —
    /// ignoring history and the ended bit. A new image is a new trust state, so the photo
    /// participates in consent.
    /// </summary>
    public bool HasSameState(GroupVersion previous) =>
        Members.SequenceEqual(previous.Members)
        && Name == previous.Name
        && (Readonly ?? []).SequenceEqual(previous.Readonly ?? [])
        && Kind == previous.Kind
        && Equals(Photo, previous.Photo);

    /// <summary>Trims a member name; null when empty or longer than the byte cap.</summary>
    private static string? ValidatedMemberName(string input)
    {
        string name = input.Trim();
        // Length is measured in UTF-8 bytes, so 11 three-byte characters (33 bytes) exceed the
        // 32-byte cap.
        return name.Length == 0 || Chat.Rules.Utf8Length(name) > MaxMemberNameBytes ? null : name;
    }

    private bool IsReadonlyWellFormed
    {
        get
        {
            if (Readonly is null) return true;
            // Only non-admins may be read-only, matching the filter in Make, so an admin listed
            // here fails the check.
            var writable = Members.Where(m => !m.IsAdmin).Select(m => m.Id).ToHashSet();
            return Readonly.Count > 0 && Readonly.SequenceEqual(Readonly.Order(StringComparer.Ordinal))
                && Readonly.Distinct().Count() == Readonly.Count && Readonly.All(writable.Contains);
        }
    }

    /// <summary>May this member write? True when listed and not read-only.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public bool IsWriter(string id) => Members.Any(m => m.Id == id) && Readonly?.Contains(id) != true;

    /// <summary>Verifies the signature against the given member's public key.</summary>
    public bool IsSignedBy(GroupMember member)
    {
        var pub = member.PublicKey;
        var sig = GroupJson.FromB64Url(Sig);
        // A Sig that fails base64url decoding yields null and returns false instead of throwing.
        return pub is not null && sig is not null && Crypto.Verify(pub, SigningBytes, sig);
    }

    /// <summary>Returns the member record for a Soltetor ID, if listed.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public GroupMember? Member(SoltetorId id) => Members.FirstOrDefault(m => m.Id == id.Raw);

    /// <summary>Creates and signs a group version. Members are sorted by id and readonly ids filtered to non-admin members.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public static GroupVersion Make(string g, int v, string name, Identity.Identity signer,
        IEnumerable<GroupMember> members, IEnumerable<string>? @readonly = null,
        string? kind = null, bool ended = false, GroupPhoto? photo = null)
    {
        // Sorting and deduplicating here produces the shape IsWellFormed demands; duplicate member
        // ids are not removed and still fail that check.
        var all = members.OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
        var nonAdmins = all.Where(m => !m.IsAdmin).Select(m => m.Id).ToHashSet();
        // Unknown ids and admins are dropped silently, and an empty result becomes null so the
        // readonly section is left out of the signed bytes.
        var ro = (@readonly ?? []).Where(nonAdmins.Contains).Distinct().Order(StringComparer.Ordinal).ToList();
        // Sig is empty while building the signing bytes; SigningBytes never reads Sig, so the
        // placeholder does not affect the signature.
        var unsigned = new GroupVersion(g, v, name, signer.Id.Raw, all, ro.Count == 0 ? null : ro, "",
            kind, ended ? true : null, photo);
        return unsigned with { Sig = Enc.B64Url(signer.Sign(unsigned.SigningBytes)) };
    }

    /// <summary>Value equality; member and readonly lists are compared element by element.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md).</remarks>
    public bool Equals(GroupVersion? other) =>
        other is not null && G == other.G && V == other.V && Name == other.Name && By == other.By
        && Members.SequenceEqual(other.Members)
        && ((Readonly is null && other.Readonly is null)
            || (Readonly is not null && other.Readonly is not null && Readonly.SequenceEqual(other.Readonly)))
        && Sig == other.Sig && Kind == other.Kind && Ended == other.Ended
        && Equals(Photo, other.Photo);

    /// <summary>Hash code consistent with <see cref="Equals(GroupVersion)"/>.</summary>
    public override int GetHashCode() => HashCode.Combine(G, V, Name, By, Members.Count, Sig, Kind, Ended);

    /// <summary>
    /// JSON form. KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md) wire keys, canonical order.
    /// The shared-folder fields are emitted only when set, so every
    /// pre-existing offer remains byte-stable.
    /// </summary>
    public string ToJson()
    {
        // Null values passed to Str and Raw leave the key out, which keeps optional fields absent
        // for chats and live versions.
        return new GroupJson.Obj().Str("g", G).Num("v", V).Str("name", Name).Str("by", By)
            .Raw("members", GroupJson.Array(Members.Select(m => m.ToJson())))
            .Raw("readonly", Readonly is null ? null : GroupJson.Array(Readonly.Select(GroupJson.Quote)))
            .Str("sig", Sig).Str("kind", Kind).Raw("ended", Ended is { } ended ? (ended ? "true" : "false") : null)
            .Raw("photo", Photo?.ToJson()).ToString();
    }

    /// <summary>Parses the camelCase wire object; signature and content are verified by IsWellFormed/IsSignedBy.</summary>
    /// <remarks>KTP GROUP-JS-V2 (root/ktp/SOLTETOR-TRANSPORT-PROTOCOL.md) wire keys, canonical order.</remarks>
    public static GroupVersion FromJson(System.Text.Json.JsonElement e)
    {
        // Only the JSON shape is checked here; ids, sorting and signature are left to IsWellFormed
        // and IsSignedBy.
        GroupJson.Object(e);
        var ro = GroupJson.Optional(e, "readonly");
        return new GroupVersion(GroupJson.Text(GroupJson.Field(e, "g")), GroupJson.Int(GroupJson.Field(e, "v")),
            GroupJson.Text(GroupJson.Field(e, "name")), GroupJson.Text(GroupJson.Field(e, "by")),
            GroupJson.Items(GroupJson.Field(e, "members")).Select(GroupMember.FromJson).ToList(),
            ro is null ? null : GroupJson.Items(ro.Value).Select(GroupJson.Text).ToList(),
            GroupJson.Text(GroupJson.Field(e, "sig")),
            GroupJson.Optional(e, "kind") is { } kind ? GroupJson.Text(kind) : null,
            GroupJson.Optional(e, "ended") is { } ended ? GroupJson.Bool(ended) : null,
            GroupJson.Optional(e, "photo") is { } photo ? GroupPhoto.FromJson(photo) : null);
    }
}

using System.Text.Json.Serialization;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Group;

public static class GroupRules
{
    public enum Kind
    {
        Text,
        Delete,
        Ack,
        Pin,
        Reaction,
        Edit
    }

    /// <summary>
    /// Delete and Ack are judged against any version of the chain, so a member who has since left
    /// or been removed can still delete or acknowledge their own earlier messages. Every other kind
    /// needs the sender to be in the latest version and the group not to be ended.
    /// </summary>
    public static bool Accepts(Kind kind, GroupChain chain, SoltetorId from, SoltetorId me)
        => kind switch
        {
            Kind.Delete => chain.Versions.Any(v => v.Member(from) is not null)
                           && chain.Latest.Member(me) is not null,
            Kind.Ack    => chain.Versions.Any(v => v.Member(from) is not null),
            _           => chain.Latest.Member(from) is not null
                           && chain.Latest.Member(me) is not null
                           && !chain.IsEnded,
        };
}

// A chain of GroupVersions, oldest first.
[JsonConverter(typeof(GroupChainConverter))]
public sealed record GroupChain(IReadOnlyList<GroupVersion> Versions)
{
    public GroupVersion Latest => Versions[^1];
    public string       GroupId => Versions[0].G;
    public bool         IsEnded => Latest.IsEnded;

    // A version that fails this is evidence of a modified
    // client or a bug, and must not be adopted.
    public bool IsValid
    {
        get
        {
            if (Versions.Count == 0) return false;
            var root = Versions[0];

            for (var i = 0; i < Versions.Count; i++)
            {
                var version = Versions[i];
                // V must count up from 1 without gaps, so Versions[v - 1] in Resolve is the
                // version numbered v.
                if (!version.IsWellFormed || version.V != i + 1 ||
                    version.G != root.G || version.Kind != root.Kind) return false;

                if (i == 0)
                {
                    // The root signs for itself: it has no state to check against.
                    var author = version.Members.FirstOrDefault(m => m.Id == version.By);
                    if (author is null || !author.IsAdmin || !version.IsSignedBy(author) ||
                        version.IsEnded) return false;
                    continue;
                }

                var prev = Versions[i - 1];
                if (prev.IsEnded) return false;

                // Each change is checked against the members of the version before it, so a newly
                // added member cannot sign their own admission.
                var signer = prev.Members.FirstOrDefault(m => m.Id == version.By);
                if (signer is null || !version.IsSignedBy(signer)) return false;

                if (version.IsEnded)
                {
                    // An ending is permission-gated to admins, and carries
                    // everything else forward
                    if (!signer.IsAdmin || !version.HasSameState(prev)) return false;
                    continue;
                }

                if (!signer.IsAdmin)
                {
                    // A non-admin may only remove themselves: members, name, photo and the
                    // read-only list must match prev apart from their own entry. Order counts, so
                    // reordering the members fails.
                    var stayed = (prev.Readonly ?? []).Where(id => id != version.By);
                    if (!version.Members.SequenceEqual(prev.Members .Where(m => m.Id != version.By)) ||
                        version.Name != prev.Name ||
                        !(version.Readonly ?? []).SequenceEqual(stayed) ||
                        !Equals(version.Photo, prev.Photo)) return false;
                }
            }
            return true;
        }
    }

    // Everything a given member is allowed to see: the chain up to and including
    // the version that removed them, and nothing after it.
    public GroupChain? VisibleTo(SoltetorId id)
    {
        var seen = -1;
        for (var i = 0; i < Versions.Count; i++)
            if (Versions[i].Member(id) is not null) seen = i;
        if (seen < 0) return null;

        // seen + 2 keeps one more version than the last one listing the member, which is the one
        // that removed them. Example: with five versions and the member last listed at index 2,
        // the first four are kept.
        return new GroupChain([.. Versions.Take(Math.Min(seen + 2, Versions.Count))]);
    }

    // The same chain, extended, and ours is still contained in it
    public bool IsSupersededBy(GroupChain other)
        => other.Versions.Count > Versions.Count &&
           other.Versions.Take(Versions.Count).SequenceEqual(Versions) && other.IsValid;

    // None of what we have has diverged from it: ours is a prefix of theirs
    public bool IsPrefixOf(GroupChain other)
        => other.Versions.Count >= Versions.Count &&
           other.Versions.Take(Versions.Count).SequenceEqual(Versions);

    /// <summary>
    /// Returns the V of the first version that differs, or null when one chain is a prefix of the
    /// other.
    /// </summary>
    public int? ForkAt(GroupChain other)
    {
        var n = Math.Min(Versions.Count, other.Versions.Count);
        for (var i = 0; i < n; i++)
            if (!Versions[i].Equals(other.Versions[i])) return Versions[i].V;
        return null;
    }

    public static string SigHash(GroupVersion version)
        => Enc.Hex(Crypto.Sha256(GroupJson.FromB64Url(version.Sig) ?? Array.Empty<byte>()));

    // Resolve a fork, deterministically, so every device lands on the same chain
    public static GroupChain Resolve(GroupChain mine, GroupChain theirs)
    {
        // Order matters: a valid extension of ours wins, then our own extension of theirs. Only a
        // true split reaches the hash comparison, and an invalid chain from them never wins one.
        if (mine.IsSupersededBy(theirs)) return theirs;
        if (theirs.IsPrefixOf(mine)) return mine;
        if (!theirs.IsValid) return mine;

        if (mine.ForkAt(theirs) is not { } v) return mine;
        var ours = SigHash(mine.Versions[v - 1]);
        var his  = SigHash(theirs.Versions[v - 1]);
        // Both sides compare the same two hashes, so every device picks the same branch whichever
        // copy it holds. The lower hash of the first differing signature wins.
        return string.CompareOrdinal(his, ours) < 0 ? theirs : mine;
    }

    // An admin's change to the name, members, read-only list or photo; whatever
    // is not given is carried forward
    public GroupChain? Changed(Identity.Identity signer, string? name = null,
        IEnumerable<GroupMember>? members = null, IEnumerable<string>? @readonly = null,
        GroupPhotoChange? photo = null)
    {
        // The admin check here only fails early; IsValid below checks the change again.
        if (Latest.Member(signer.Id)?.IsAdmin != true) return null;
        var newPhoto = photo switch
        {
            GroupPhotoChange.Set set => set.Photo,
            GroupPhotoChange.Remove  => null,
            _                        => Latest.Photo,
        };
        var version = GroupVersion.Make(GroupId, Latest.V + 1, name ?? Latest.Name, signer,
            members ?? Latest.Members, @readonly ?? Latest.Readonly, Latest.Kind, false, newPhoto);
        var next = new GroupChain([.. Versions, version]);
        return next.IsValid ? next : null;
    }

    // What the latest change to a chain was, in the words the app shows us
    public IReadOnlyList<string> Events(int index, SoltetorId me)
    {
        var version = Versions[index];
        var actor   = version.By == me.Raw ? "You" : Name(version.By);
        if (index == 0)
            return [version.IsFolderShare ? $"{actor} shared this folder" : $"{actor} created the group"];
        if (version.IsEnded)
            return [$"{(version.IsFolderShare ? "Folder" : "Group")} deleted by " +
                    (actor == "You" ? "you" : actor)];

        var prev = Versions[index - 1];

        // Resolved against the version before them, so the left line names the
        // departed even though they are no longer one of the current members
        string Name(string id)
        {
            if (id == me.Raw) return "you";
            for (var j = index; j >= 0; j--)
                if (Versions[j].Members.FirstOrDefault(x => x.Id == id) is { } m) return m.Name;
            return id;
        }

        string Names(IEnumerable<string> ids)
        {
            var names = ids.Select(Name).ToList();
            names.Sort((a, b) => a == b ? 0 : a == "you" ? -1 : b == "you" ? 1 :
                             string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
            // Example: ["you", "Ana", "bo"] gives "you, Ana and bo". There is no Oxford comma, and
            // an empty list gives "".
            return names.Count < 2 ? string.Concat(names)
                : $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}";
        }

        var old = prev.Members.Select(m => m.Id).ToHashSet();
        var @new = version.Members.Select(m => m.Id).ToHashSet();

        var left = old.Except(@new).ToList();
        // A departure that only removed the signer is told as "left", not as a removal by
        // themselves.
        if (left.Count == 1 && left[0] == version.By && @new.IsSubsetOf(old))
            return [$"{actor} left"];

        var lines = new List<string>();

        if (version.Name != prev.Name)
            lines.Add($"{actor} renamed the group to “{version.Name}”");
        if (!Equals(version.Photo, prev.Photo))
            lines.Add(version.Photo is null
                ? $"{actor} removed the group photo"
                : $"{actor} changed the group photo");

        if (version.Members.Select(m => m.Id).Where(id => !old.Contains(id)).ToList() is var added
            && added.Count > 0)
            lines.Add($"{actor} added {Names(added)}");
        if (prev.Members.Select(m => m.Id).Where(id => !@new.Contains(id)).ToList() is var removed
            && removed.Count > 0)
            lines.Add($"{actor} removed {Names(removed)}");

        // Only members present in both versions are compared, so being added as an admin shows no
        // separate role line.
        foreach (var member in version.Members)
            if (prev.Members.FirstOrDefault(m => m.Id == member.Id) is { } was && was.Role != member.Role)
                lines.Add(member.IsAdmin
                    ? $"{actor} made {Name(member.Id)} an admin"
                    : $"{actor} removed {Name(member.Id)} as admin");

        var oldReadOnly = (prev.Readonly    ?? []).ToHashSet();
        var newReadOnly = (version.Readonly ?? []).ToHashSet();
        foreach (var member in version.Members)
            if (old.Contains(member.Id) && !member.IsAdmin &&
                oldReadOnly.Contains(member.Id) != newReadOnly.Contains(member.Id))
                lines.Add(newReadOnly.Contains(member.Id)
                    ? $"{actor} made the folder read-only for {Name(member.Id)}"
                    : $"{actor} let {Name(member.Id)} change the folder");

        return lines;
    }

    // Leaving, signed by the person going, so everyone else can tell a deliberate
    // departure from somebody being removed. Returns null unless that is possible:
    // we do not leave a group we are not in, and the member may have gone already.
    public GroupChain? Leaving(Identity.Identity signer)
    {
        // IsValid rejects this when the signer is not in Latest or the group has ended, which is
        // why it can return null.
        var version = GroupVersion.Make(GroupId, Latest.V + 1, Latest.Name, signer,
            Latest.Members.Where(m => m.Id != signer.Id.Raw),
            Latest.Readonly, Latest.Kind, false, Latest.Photo);
        var next = new GroupChain([.. Versions, version]);
        return next.IsValid ? next : null;
    }

    // Ending the group for everyone takes an admin's signature.
    public GroupChain? Ending(Identity.Identity signer)
    {
        if (Latest.Member(signer.Id)?.IsAdmin != true || IsEnded) return null;
        var version = GroupVersion.Make(GroupId, Latest.V + 1, Latest.Name, signer,
            Latest.Members, Latest.Readonly, Latest.Kind, ended: true, Latest.Photo);
        var next = new GroupChain([.. Versions, version]);
        return next.IsValid ? next : null;
    }

    public bool Equals(GroupChain? other)
        => other is not null && Versions.SequenceEqual(other.Versions);
    public override int GetHashCode()
        => Versions.Count == 0 ? 0 : HashCode.Combine(Versions.Count, Versions[^1]);

    public string ToJson()
        => new GroupJson.Obj().Raw("versions",
            GroupJson.Array(Versions.Select(v => v.ToJson()))).ToString();

    public static GroupChain FromJson(System.Text.Json.JsonElement e)
        => new(GroupJson.Items(GroupJson.Field(GroupJson.Object(e), "versions"))
               .Select(GroupVersion.FromJson).ToList());

    // What a group's id has to look like to be one at all
    public static bool IsValidGroupId(string g)
        => g.Length == 22 && GroupJson.FromB64Url(g)?.Length == 16;

    // What a group's title has to look like to be accepted, talked about or
    // stored.
    //
    // Length is utf8 bytes, not characters: one character is up to four.
    public static string? ValidatedName(string input)
    {
        // The length is checked after trimming, so a name of only spaces is rejected.
        var trimmed = input.Trim();
        return Chat.Rules.Utf8Length(trimmed) is >= 1 and <= 64 ? trimmed : null;
    }

    public static GroupChain Create(string name, Identity.Identity creator,
        string creatorName, IEnumerable<GroupMember> members, string? kind = null)
    {
        // 16 random bytes encode to the 22 url-safe characters that IsValidGroupId requires.
        var g = Enc.B64Url(Crypto.RandomBytes(16));
        var adminSelf = GroupMember.Of(creator.Id, creator.PublicKey, creatorName, "admin");
        // Everyone else is added as an ordinary member, whatever role they were
        // handed
        var rest = members.Where(m => m.Id != creator.Id.Raw).Select(m => m.WithRole("member"));
        var version = GroupVersion.Make(g, 1, name, creator, [adminSelf, ..rest], null, kind, false, null);
        return new GroupChain([version]);
    }
}

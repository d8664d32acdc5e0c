/*
 * Tests group chains between live sides and directly on GroupChain. Three brings three inbox sides
 * online and has alice open an accepted chat with each, so her conversations form the roster
 * Roster turns into members. One side makes a change, then Agree waits until the others hold a
 * chain equal to that side's before event lines are checked with Says.
 */
using Soltetor.Core.Chat;
using Soltetor.Core.Group;

namespace Soltetor.Core.Tests;

/// <summary>Groups between a creator and two members, over the inbox stand-in and the sessions it leads to.</summary>
[Collection("inbox")]
public class GroupTests(Inbox inbox) : IDisposable
{
    /// <summary>
    /// Each side a test makes is kept here so Dispose releases it; xUnit builds a fresh instance
    /// per test and disposes it afterwards.
    /// </summary>
    readonly List<Side> _sides = [];

    public void Dispose() => _sides.ForEach(s => s.Dispose());

    /// <summary>Alice, bob and carol; alice has chatted with both, so both are on her roster.</summary>
    async Task<(Side alice, Side bob, Side carol)> Three()
    {
        _sides.AddRange([new("alice", inbox.Url), new("bob", inbox.Url), new("carol", inbox.Url)]);
        var (alice, bob, carol) = (_sides[0], _sides[1], _sides[2]);
        foreach (var s in _sides) await s.Online();
        foreach (var s in new[] { bob, carol })
        {
            // Each member accepts alice's request; waiting for two accepted conversations puts
            // both on her roster before any group is made.
            alice.Chat.Send("hello", await alice.Chat.Target(s.Id.Raw));
            await s.Until(() => s.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
            s.Chat.AcceptRequest(alice.Id);
        }
        await alice.Until(() => alice.Chat.Conversations.Count(c => !c.IsAwaitingAccept) == 2);
        return (alice, bob, carol);
    }

    /// <summary>The app's roster (Dialogs.GroupCandidates): whom one chats with, as members.</summary>
    static List<GroupMember> Roster(Side s, params Side[] only) => [.. s.Chat.Conversations
        .Where(c => only.Length == 0 || only.Any(o => o.Id.Raw == c.PeerId))
        .Select(c => GroupMember.Of(Identity.SoltetorId.Parse(c.PeerId)!.Value, c.PublicKey, c.Name, GroupMember.Member))];

    /// <summary>Waits until every side holds the version of the group that <paramref name="by"/> holds.</summary>
    static async Task Agree(string g, Side by, params Side[] sides)
    {
        // The chain is taken from by once; a side with no chain for g never matches.
        var chain = by.Chat.Groups[g];
        foreach (var s in sides) await s.Until(() => s.Chat.Groups.GetValueOrDefault(g)?.Equals(chain) == true);
    }

    /// <summary>
    /// Only event lines count, matched exactly, curly quotes of a rename included.
    /// </summary>
    static bool Says(Side s, ChatTarget group, string line) => s.Chat.Messages(group).Any(m => m.IsEvent && m.Text == line);

    [Fact]
    public async Task ACreatedGroupReachesEveryMemberWhoCanSendToIt()
    {
        var (alice, bob, carol) = await Three();
        // With no sides given, Roster takes every conversation, inviting bob and carol.
        var group = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!;
        await Agree(group.GroupId!, alice, bob, carol);
        Assert.True(Says(bob, group, "alice created the group"));

        alice.Chat.Send("hi all", group);
        await bob.Until(() => bob.Chat.Messages(group).Any(m => m.Text == "hi all"));
        await carol.Until(() => carol.Chat.Messages(group).Any(m => m.Text == "hi all"));
        var sent = alice.Chat.Messages(group).Single(m => m.Text == "hi all");
        // Delivered or any later state counts; two receipts are expected, one per member besides
        // alice.
        await alice.Until(() => alice.Chat.Receipts(sent).Count(r => r.State >= MessageState.Delivered) == 2);

        bob.Chat.Send("hi from bob", group);
        await carol.Until(() => carol.Chat.Messages(group).Any(m => m.Text == "hi from bob" && m.Author == bob.Id.Raw));
    }

    [Fact]
    public async Task ARenameReachesEveryMember()
    {
        var (alice, bob, carol) = await Three();
        var group = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!;
        // The name is sent with spaces and stored trimmed as "Beach".
        Assert.True(await alice.Chat.UpdateGroup(group.GroupId!, name: " Beach "));
        await Agree(group.GroupId!, alice, bob, carol);
        Assert.Equal("Beach", carol.Chat.Groups[group.GroupId!].Latest.Name);
        Assert.True(Says(carol, group, "alice renamed the group to “Beach”"));
    }

    [Fact]
    public async Task AChangeStillReachesMembersReachedOnlyThroughTheInboxOnceTheHistoryOutgrowsAFarPacket()
    {
        var (alice, bob, carol) = await Three();
        var g = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!.GroupId!;
        // Ten renames lengthen the history; bob and carol must still end on "Trip 10".
        for (var n = 1; n <= 10; n++) Assert.True(await alice.Chat.UpdateGroup(g, name: "Trip " + n));
        await Agree(g, alice, bob, carol);
        Assert.Equal("Trip 10", bob.Chat.Groups[g].Latest.Name);
    }

    [Fact]
    public async Task AGroupPhotoIsSetFetchedOverASessionAndRemoved()
    {
        var (alice, bob, carol) = await Three();
        var g = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!.GroupId!;
        // The full photo is 5,000 bytes running 0 to 255 repeatedly; the 3-byte thumbnail is on
        // every side once they agree, while bob waits again for the full file.
        byte[] full = [.. Enumerable.Range(0, 5000).Select(i => (byte)i)], thumb = [1, 2, 3];
        Assert.True(await alice.Chat.SetGroupPhoto(g, full, thumb));
        await Agree(g, alice, bob, carol);
        Assert.Equal(thumb, carol.Chat.GroupPhotoThumb(g));
        await bob.Until(() => bob.Chat.GroupPhotoFile(g) is { } f && File.Exists(f));
        Assert.Equal(full, File.ReadAllBytes(bob.Chat.GroupPhotoFile(g)!));

        Assert.True(await alice.Chat.RemoveGroupPhoto(g));
        await Agree(g, alice, bob, carol);
        Assert.Null(bob.Chat.GroupPhotoThumb(g));
        Assert.Null(bob.Chat.GroupPhotoFile(g));
    }

    [Fact]
    public async Task MembersAreAddedMadeAdminMadeReadOnlyAndRemoved()
    {
        var (alice, bob, carol) = await Three();
        // Only bob is invited, so carol holds no chain until she is added.
        var group = (await alice.Chat.CreateGroup("Trip", Roster(alice, bob)))!;
        var g = group.GroupId!;
        await Agree(g, alice, bob);
        Assert.False(carol.Chat.Groups.ContainsKey(g));

        var members = alice.Chat.Groups[g].Latest.Members;
        // The member list is passed whole; carol is appended to it here, and removing her later
        // means passing it without her.
        Assert.True(await alice.Chat.UpdateGroup(g, members: [.. members, .. Roster(alice, carol)]));
        await Agree(g, alice, bob, carol);
        Assert.True(Says(bob, group, "alice added carol"));
        Assert.True(carol.Chat.CanSend(group));

        members = alice.Chat.Groups[g].Latest.Members;
        // Bob's entry is swapped for an admin one; carol's read-only flag is set separately and
        // shows up as the Readonly list.
        Assert.True(await alice.Chat.UpdateGroup(g, members: [.. members.Select(m => m.Id == bob.Id.Raw ? m.WithRole(GroupMember.Admin) : m)]));
        Assert.True(await alice.Chat.SetFolderReadOnly(g, carol.Id.Raw, true));
        await Agree(g, alice, bob, carol);
        Assert.True(Says(carol, group, "alice made bob an admin"));
        Assert.Equal([carol.Id.Raw], carol.Chat.Groups[g].Latest.Readonly);

        members = bob.Chat.Groups[g].Latest.Members;
        Assert.True(await bob.Chat.UpdateGroup(g, members: [.. members.Where(m => m.Id != carol.Id.Raw)]));
        await Agree(g, bob, alice, carol);
        Assert.False(carol.Chat.CanSend(group));
        Assert.True(Says(carol, group, "bob removed you"));
    }

    [Fact]
    public async Task AChangeByAMemberWhoIsNoAdminIsRefused()
    {
        var (alice, bob, carol) = await Three();
        var g = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!.GroupId!;
        await Agree(g, alice, bob);
        // Each refused change returns false and adds no version, leaving V at 1.
        Assert.False(await bob.Chat.UpdateGroup(g, name: "Mine"));
        Assert.False(await bob.Chat.SetGroupPhoto(g, [1], [1]));
        Assert.False(await bob.Chat.EndGroup(g));
        Assert.Equal(1, bob.Chat.Groups[g].Latest.V);
    }

    [Fact]
    public async Task AMemberLeavesAndTheAdminEndsTheGroup()
    {
        var (alice, bob, carol) = await Three();
        var group = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!;
        var g = group.GroupId!;
        await Agree(g, alice, bob, carol);
        // Alice is the only admin, so she may not leave.
        Assert.False(alice.Chat.CanLeave(g));
        Assert.False(await alice.Chat.LeaveGroup(g));

        Assert.True(await bob.Chat.LeaveGroup(g));
        await Agree(g, bob, alice, carol);
        Assert.True(Says(carol, group, "bob left"));
        Assert.False(bob.Chat.CanSend(group));

        Assert.True(await alice.Chat.EndGroup(g));
        await Agree(g, alice, carol);
        Assert.True(carol.Chat.IsGroupEnded(g));
        Assert.False(carol.Chat.CanSend(group));
        Assert.True(Says(carol, group, "Group deleted by alice"));
    }

    [Fact]
    public async Task AGroupNeedsANameAndAKnownId()
    {
        var (alice, _, _) = await Three();
        // A blank name gives no group; an unknown id or a blank rename returns false and adds no
        // version.
        Assert.Null(await alice.Chat.CreateGroup("   ", Roster(alice)));
        Assert.False(await alice.Chat.UpdateGroup("no-such-group", name: "Beach"));
        var g = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!.GroupId!;
        Assert.False(await alice.Chat.UpdateGroup(g, name: "   "));
        Assert.Equal(1, alice.Chat.Groups[g].Latest.V);
    }

    [Fact]
    public void AChainTakesOnlyChangesItsSignerMayMake()
    {
        var (a, b, c) = (Identity.Identity.Generate(), Identity.Identity.Generate(), Identity.Identity.Generate());
        GroupMember M(Identity.Identity i, string role = GroupMember.Member) => GroupMember.Of(i.Id, i.PublicKey, "p" + i.Id.Raw[..4], role);
        var chain = GroupChain.Create("Trip", a, "alice", [M(b)]);
        // Appends a hand-made version without checks, so IsValid alone judges it.
        GroupChain With(GroupVersion v) => new([.. chain.Versions, v]);
        var members = chain.Latest.Members;

        // A member renaming, or someone not yet in the group signing their own admission, is refused.
        Assert.False(With(GroupVersion.Make(chain.GroupId, 2, "Mine", b, members)).IsValid);
        Assert.False(With(GroupVersion.Make(chain.GroupId, 2, "Trip", c, [.. members, M(c)])).IsValid);
        // The builders return null for changes the signer may not make.
        Assert.Null(chain.Changed(b, "Mine"));
        Assert.Null(chain.Ending(b));
        // A member may leave; the only admin may not, until there is another.
        Assert.NotNull(chain.Leaving(b));
        Assert.Null(chain.Leaving(a));
        var twoAdmins = chain.Changed(a, members: [M(a, GroupMember.Admin), M(b, GroupMember.Admin)])!;
        Assert.NotNull(twoAdmins.Leaving(a));
        // Nothing follows an ending.
        var ended = chain.Ending(a)!;
        Assert.Null(ended.Changed(a, "Later"));
        // On the chain after b left, with b's id given first, a Text is refused and an Ack
        // accepted.
        Assert.False(GroupRules.Accepts(GroupRules.Kind.Text, chain.Leaving(b)!, b.Id, a.Id));
        Assert.True(GroupRules.Accepts(GroupRules.Kind.Ack, chain.Leaving(b)!, b.Id, a.Id));
        // Two admins changing at once: both sides settle on the same branch.
        var (x, y) = (twoAdmins.Changed(a, "X")!, twoAdmins.Changed(b, "Y")!);
        // Resolve gives one result whichever branch comes first.
        Assert.Equal(GroupChain.Resolve(x, y), GroupChain.Resolve(y, x));
    }

    [NearbyFact]
    public async Task NearbyAGroupAndItsPhotoGoOverTheSession()
    {
        // Two nearby sides built directly; alice waits until discovery yields bob's address.
        _sides.AddRange([new("alice", null, nearby: true), new("bob", null, nearby: true)]);
        var (alice, bob) = (_sides[0], _sides[1]);
        await alice.Until(() => alice.Nearby.Address(bob.Id) != null, 30);
        alice.Chat.Send("hello", ChatTarget.Person(bob.Id, "bob", bob.Identity.PublicKey));
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        bob.Chat.AcceptRequest(alice.Id);
        await alice.Until(() => alice.Chat.Conversations.Any(c => !c.IsAwaitingAccept));

        var group = (await alice.Chat.CreateGroup("Trip", Roster(alice)))!;
        var g = group.GroupId!;
        byte[] full = [.. Enumerable.Range(0, 5000).Select(i => (byte)i)], thumb = [1, 2, 3];
        Assert.True(await alice.Chat.SetGroupPhoto(g, full, thumb));
        await Agree(g, alice, bob);
        await bob.Until(() => bob.Chat.GroupPhotoFile(g) is { } f && File.Exists(f));
        bob.Chat.Send("hi from bob", group);
        await alice.Until(() => alice.Chat.Messages(group).Any(m => m.Text == "hi from bob"));
    }
}

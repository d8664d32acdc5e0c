/*
 * Runs two or three chat sides in one process with discovery of people nearby, and checks that a
 * pending text goes over the direct session once both sides see each other, that a peer heard only
 * by its beacon is listed at the beacon's port, and that invisibility hides a side from others but
 * not others from it. The drop tests cover accept, decline, cancel, one file offered to two
 * people, a cancel in the middle of a send, and unreadable files. Each test polls with Until until
 * a condition holds, and the helpers build sides, wait for a sighting and write source files.
 */
using Soltetor.Core.Chat;
using Soltetor.Core.Nearby;

namespace Soltetor.Core.Tests;

/// <summary>
/// People nearby, the direct session between them, and drops over it.
/// Both sides run in this process: they share MdnsHub.Shared, whose answers reach both, and each
/// has its own beacon socket and TCP listener on the namespace's interfaces. In the "inbox"
/// collection, so that no other test's sides beacon from this address at the same time.
/// </summary>
[Collection("inbox")]
public class NearbyTests
{
    /// <summary>A side with discovery on, whose drops land under its own data folder, not the user's Downloads.</summary>
    static Side Near(string name)
    {
        var side = new Side(name, null, nearby: true);
        // Saved drops go under this side's own data folder, so the tests can check and clean that
        // folder and never touch the user's Downloads.
        side.Chat.DropFolder = Path.Combine(side.DataDir, "Downloads", "Soltetor");
        return side;
    }

    static async Task<NearbyAdvert> Sees(Side viewer, Side seen)
    {
        // Until waits for the sighting, so the lookup after it can use First without a missing
        // match.
        await viewer.Until(() => viewer.Nearby.VisiblePeers.Any(p => p.Id == seen.Id));
        return viewer.Nearby.VisiblePeers.First(p => p.Id == seen.Id);
    }

    static string Write(Side side, string name, byte[] bytes)
    {
        var path = Path.Combine(side.DataDir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [NearbyFact]
    public async Task ATextWaitingForSomeoneGoesOverTheDirectSessionOnceTheyAreNearby()
    {
        using var alice = new Side("alice", null, nearby: true);
        // Bob's discovery stays off here, so Alice's text has no way to reach him and stays
        // pending until he starts it below.
        using var bob = new Side("bob", null);
        var target = ChatTarget.Person(bob.Id, "bob", bob.Identity.PublicKey);
        alice.Chat.Send("hello bob", target);
        await alice.Until(() => alice.Chat.Messages(target).Any(m => m.State == MessageState.Pending));

        bob.Nearby.Start();
        Assert.Equal("bob", (await Sees(alice, bob)).DisplayName);
        Assert.Equal("alice", (await Sees(bob, alice)).DisplayName);
        await alice.Until(() => alice.Chat.Messages(target).Single().State == MessageState.Delivered);
        Assert.Contains(bob.Id, alice.Chat.ConnectedPeers);
        // Bob counts as connected but not as an internet peer, which shows the text went over the
        // direct session.
        Assert.DoesNotContain(bob.Id, alice.Chat.InternetPeers);
        // The test expects a first text from someone new to show up as a request on Bob's side.
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        var got = bob.Chat.Messages(ChatTarget.Person(alice.Id, "alice", alice.Identity.PublicKey)).Single();
        Assert.Equal(("hello bob", false), (got.Text, got.IsOutgoing));
    }

    [NearbyFact]
    public async Task SomeoneHeardOnlyByTheirBeaconIsListedAtItsPort()
    {
        using var alice = new Side("alice", null, nearby: true);
        using var bob = new Side("bob", null);
        // Bob's side has no discovery of its own, so only this hand-made beacon advertises him, at
        // port 4242.
        using var beacon = new Beacon(bob.Id, "bobs-pc");
        beacon.StartSending(new NearbyAdvert(bob.Id, bob.Identity.PublicKey, "bob", "bobs-pc"), 4242);
        Assert.Equal("bob", (await Sees(alice, bob)).DisplayName);
        Assert.Equal(4242, alice.Nearby.Address(bob.Id)!.Port);
    }

    [NearbyFact]
    public async Task SomeoneWhoTurnsInvisibleLeavesTheOthersListButStillSeesThem()
    {
        using var alice = Near("alice");
        using var bob = Near("bob");
        await Sees(alice, bob);
        await Sees(bob, alice);

        bob.Nearby.ChangeVisibility(false);
        // mDNS says goodbye at once; the last beacon heard expires after Beacon.Expiry.
        await alice.Until(() => alice.Nearby.VisiblePeers.All(p => p.Id != bob.Id), 30);
        // The advert is gone, and so is the address Alice would use to reach Bob.
        Assert.Null(alice.Nearby.Address(bob.Id));
        // Turning invisible only stops Bob from advertising himself; he still sees Alice.
        Assert.Contains(bob.Nearby.VisiblePeers, p => p.Id == alice.Id);
    }

    [NearbyFact]
    public async Task AnAcceptedDropLandsInTheDropFolderBesideWhatIsThereAndCanBeCleared()
    {
        using var alice = Near("alice");
        using var bob = Near("bob");
        var offered = new List<DropView>();
        alice.Chat.DropOffered += offered.Add;
        bob.Chat.DropOffered += offered.Add;
        Directory.CreateDirectory(bob.Chat.DropFolder);
        // A file named like the incoming one already exists, so the test expects the new file to
        // be saved under another name and the old one to be left alone.
        File.WriteAllText(Path.Combine(bob.Chat.DropFolder, "notes.txt"), "already here");
        // 150,000 bytes go as chunks 0, 1 and 2, and the last chunk is 22,000 bytes, so the file
        // crosses a chunk boundary; the empty file is sent as a second file in the same drop.
        var bytes = new byte[150_000];
        Random.Shared.NextBytes(bytes);

        alice.Chat.SendDrop([Write(alice, "notes.txt", bytes), Write(alice, "empty.txt", [])], bob.Id, "bob");
        await bob.Until(() => bob.Chat.Drops.Any(d => d.State == DropState.Asking));
        var id = bob.Chat.Drops.Single().Id;
        // The sender's own offer is raised as outgoing, which the app does not ask about.
        Assert.Equal([true, false], await alice.Loop.Invoke(() => offered.Select(d => d.IsOutgoing).ToList()));
        Assert.Equal(DropState.Waiting, alice.Chat.Drops.Single().State);

        bob.Chat.AcceptDrop(id);
        await bob.Until(() => bob.Chat.Drops.Single().State == DropState.Done);
        await alice.Until(() => alice.Chat.Drops.Single().State == DropState.Done);
        var saved = bob.Chat.Drops.Single().Saved.Values.Order().ToList();
        // The saved paths are sorted, so the empty file comes first and the renamed copy second.
        Assert.Equal(["empty.txt", "notes (2).txt"], saved.Select(Path.GetFileName));
        Assert.All(saved, p => Assert.Equal(bob.Chat.DropFolder, Path.GetDirectoryName(p)));
        Assert.Equal(bytes, File.ReadAllBytes(saved[1]));
        Assert.Empty(File.ReadAllBytes(saved[0]));
        Assert.Equal("already here", File.ReadAllText(Path.Combine(bob.Chat.DropFolder, "notes.txt")));

        bob.Chat.RemoveDrop(id);
        alice.Chat.RemoveDrop(id);
        await bob.Until(() => bob.Chat.Drops.Count == 0);
        await alice.Until(() => alice.Chat.Drops.Count == 0);
        // Removing a drop takes it off both lists but leaves the saved file on disk.
        Assert.True(File.Exists(saved[1]));
    }

    [NearbyFact]
    public async Task ADeclinedDropEndsOnBothSidesAndAWaitingOneCanBeCancelled()
    {
        using var alice = Near("alice");
        using var bob = Near("bob");
        var file = Write(alice, "a.txt", [1, 2, 3]);

        alice.Chat.SendDrop([file], bob.Id, "bob");
        await bob.Until(() => bob.Chat.Drops.Any(d => d.State == DropState.Asking));
        bob.Chat.DeclineDrop(bob.Chat.Drops.Single().Id);
        await alice.Until(() => alice.Chat.Drops.Single().State == DropState.Declined);
        Assert.Equal(DropState.Declined, bob.Chat.Drops.Single().State);

        // The same file is offered again; with Bob not yet answering, this second drop waits.
        alice.Chat.SendDrop([file], bob.Id, "bob");
        await alice.Until(() => alice.Chat.Drops.Any(d => d.State == DropState.Waiting));
        var waiting = alice.Chat.Drops.First(d => d.State == DropState.Waiting);
        alice.Chat.RemoveDrop(waiting.Id);
        // Cancelling a waiting drop marks it Failed with the problem "Cancelled" instead of
        // removing it from the list.
        await alice.Until(() => alice.Chat.Drops.First(d => d.Id == waiting.Id) is { State: DropState.Failed, Problem: "Cancelled" });
        // Bob never accepted anything, so his drop folder was never created.
        Assert.False(Directory.Exists(bob.Chat.DropFolder));
    }

    [NearbyFact]
    public async Task AFileDroppedToTwoPeopleIsSentAndCountedForEachOnlyWhenTheyTakeIt()
    {
        using var alice = Near("alice");
        using var bob = Near("bob");
        using var carol = Near("carol");
        var bytes = new byte[150_000];
        Random.Shared.NextBytes(bytes);
        var shared = Write(alice, "shared.bin", bytes);
        var removed = Write(alice, "removed.txt", [1, 2, 3]);

        alice.Chat.SendDrop([shared], bob.Id, "bob");
        await bob.Until(() => bob.Chat.Drops.Any(d => d.State == DropState.Asking));
        alice.Chat.SendDrop([removed, shared], carol.Id, "carol");
        await carol.Until(() => carol.Chat.Drops.Any(d => d.State == DropState.Asking));
        // The first file carol asks for is gone once offered, so her drop stays under way.
        File.Delete(removed);
        carol.Chat.AcceptDrop(carol.Chat.Drops.Single().Id);
        await alice.Until(() => alice.Chat.Drops.Single(d => d.Peer == carol.Id).State == DropState.Moving);

        bob.Chat.AcceptDrop(bob.Chat.Drops.Single().Id);
        await bob.Until(() => bob.Chat.Drops.Single().State == DropState.Done);
        await alice.Until(() => alice.Chat.Drops.Single(d => d.Peer == bob.Id).State == DropState.Done);
        var toCarol = alice.Chat.Drops.Single(d => d.Peer == carol.Id);
        // Progress counts only what each drop itself sent. The copy of shared.bin that went to Bob
        // adds nothing to Carol's drop, which stays at 0.
        Assert.Equal((DropState.Moving, 0f), (toCarol.State, toCarol.Progress));
    }

    [NearbyFact]
    public async Task ADropCancelledWhileItsFileIsSentStopsSendingIt()
    {
        using var alice = Near("alice");
        using var bob = Near("bob");
        // 40,000,000 bytes make 625 chunks of 64,000, so the transfer is still running when the
        // cancel arrives.
        var bytes = new byte[40_000_000];
        Random.Shared.NextBytes(bytes);
        // Alice cancels as soon as the first chunk is out.
        var cancelled = false;
        alice.Chat.Changed += () =>
        {
            // Changed fires on every publish, and progress turns positive once the first chunk is
            // recorded as sent. The flag makes sure RemoveDrop runs only once.
            if (cancelled || alice.Chat.Drops.FirstOrDefault() is not { State: DropState.Moving, Progress: > 0 } sending) return;
            cancelled = true;
            alice.Chat.RemoveDrop(sending.Id);
        };

        alice.Chat.SendDrop([Write(alice, "big.bin", bytes)], bob.Id, "bob");
        await bob.Until(() => bob.Chat.Drops.Any(d => d.State == DropState.Asking));
        bob.Chat.AcceptDrop(bob.Chat.Drops.Single().Id);
        await alice.Until(() => alice.Chat.Drops.Single().State == DropState.Failed);
        // Unstopped, the rest of the file would be there well within this wait.
        await Task.Delay(3000);
        // Bob's drop has not reached Done, which shows the rest of the file was never sent after
        // the cancel.
        Assert.Equal(DropState.Moving, await bob.Loop.Invoke(() => bob.Chat.Drops.Single().State));
    }

    [Fact]
    public async Task AFileThatCannotBeReadIsLeftOutOfADrop()
    {
        using var alice = new Side("alice", null);
        using var bob = new Side("bob", null);
        // Neither side has discovery. The missing path is dropped from the offer and the readable
        // file stays.
        alice.Chat.SendDrop([Path.Combine(alice.DataDir, "missing.txt"), Write(alice, "a.txt", [1])], bob.Id, "bob");
        await alice.Until(() => alice.Chat.Drops.Count == 1);
        Assert.Equal(["a.txt"], alice.Chat.Drops.Single().Files.Select(f => f.Name));
        // Without any session to Bob, the drop stays in Connecting.
        Assert.Equal(DropState.Connecting, alice.Chat.Drops.Single().State);
    }
}

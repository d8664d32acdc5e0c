/*
 * Exercises shared folders end to end between Side instances, two or three reaching each other
 * through the inbox URL or, in the nearby test, with no inbox and nearby discovery on. Each test
 * first lets the creator message every member through Know, then creates the share, adds files
 * that FileOf writes into a side's DataDir, and waits on the receiving side until its listing,
 * read through Paths or Listed, matches. Listings read outside an Until are taken through the
 * side's Loop.Invoke.
 */
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Tests;

/// <summary>Shared folders between members, far through the inbox and nearby.</summary>
[Collection("inbox")]
public class FolderTests(Inbox inbox)
{
    /// <summary>
    /// Builds the entry a share or group is given for a side: its id, public key and profile
    /// display name, with the plain member role. The cast to Account.State.Ready throws
    /// InvalidCastException if the account is in any other state.
    /// </summary>
    static GroupMember MemberOf(Side s) =>
        GroupMember.Of(s.Id, s.Identity.PublicKey, ((Account.State.Ready)s.Account.Current).Profile.DisplayName, GroupMember.Member);

    /// <summary>Alice has written to bob, as people who share a folder know each other; far sides look each other up first.</summary>
    static async Task Know(Side alice, Side bob)
    {
        // Only when the chat has a Server do both sides go online and target each other by raw id
        // before the first message; otherwise the person target below is used at once.
        if (alice.Chat.Server != null)
        {
            await alice.Online();
            await bob.Online();
            await alice.Chat.Target(bob.Id.Raw);
            await bob.Chat.Target(alice.Id.Raw);
        }
        // The wait ends once alice's message shows up among bob's requests; unlike GroupTests, the
        // request is never accepted.
        alice.Chat.Send("hello", ChatTarget.Person(bob.Id, MemberOf(bob).Name, bob.Identity.PublicKey));
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
    }

    /// <summary>A file of the given bytes in the side's own folder, as the file picker gives it.</summary>
    static string FileOf(Side s, string name, byte[] bytes)
    {
        // File.WriteAllBytes replaces an earlier file of the same name, so writing plan.txt a
        // second time with "v2" turns the same path into the new version's source.
        var path = Path.Combine(s.DataDir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static string FileOf(Side s, string name, string text) => FileOf(s, name, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Random contents keep equal-sized files from sharing bytes, so each add counts as new rather
    /// than as a duplicate.
    /// </summary>
    static byte[] Random(int size)
    {
        var bytes = new byte[size];
        System.Random.Shared.NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Single throws when the side lists no file, or several, at that path.
    /// </summary>
    static Task<FolderFile> Listed(Side s, string g, string path) =>
        s.Loop.Invoke(() => s.Chat.FolderFiles(g).Single(f => f.Path == path));

    static string Paths(Side s, string g) =>
        string.Join(" ", s.Chat.FolderFiles(g).Select(f => f.Path).Order()) + " | " + string.Join(" ", s.Chat.FolderDirs(g).Select(d => d.Path).Order());

    [Fact]
    public async Task AFolderSharedWithAFarMemberTellsThemAndCountsItsNewFilesUntilTheyOpenIt()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var alerts = new List<Alert>();
        bob.Chat.Notify += a => { lock (alerts) alerts.Add(a); };

        // canAdd: true lets members besides the creator add files; the result is nullable, hence
        // the NotNull check.
        var g = await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob)], canAdd: true);
        Assert.NotNull(g);
        await bob.Until(() => bob.Chat.SharedFolders.Any(f => f.G == g && f.Name == "Trip" && f.IsFolderShare));
        lock (alerts) Assert.Contains(alerts, a => a.Folder == g && a.Text == "alice shared this folder with you");
        // Being told of the share leaves the unseen count at zero; only the file added next raises
        // it to 1.
        Assert.Equal(0, bob.Chat.UnseenFolderCount);

        Assert.IsType<ChatService.FolderAddResult.Added>(await alice.Chat.AddToFolder(g!, FileOf(alice, "notes.txt", "hello")));
        await bob.Until(() => bob.Chat.UnseenFolders.GetValueOrDefault(g!) == 1);
        Assert.Equal(1, bob.Chat.UnseenFolderCount);
        // Making the folder active is what brings both the per-folder count and the total back to
        // zero.
        bob.Chat.ActiveFolder = g;
        await bob.Until(() => bob.Chat.UnseenFolders.GetValueOrDefault(g!) == 0 && bob.Chat.UnseenFolderCount == 0);
    }

    [Fact]
    public async Task AFolderSharedWithAGroupsMembersWhereOthersMayNotAddTakesFilesOnlyFromItsCreator()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var group = (await alice.Chat.CreateGroup("Family", [MemberOf(bob)]))!.GroupId!;
        // The members the sheet invites when "A group" is chosen: everyone in it but the creator.
        var invited = alice.Chat.Groups[group].Latest.Members.Where(m => m.Id != alice.Id.Raw).Select(m => m.WithRole("member")).ToList();

        // With canAdd: false only the creator may change the folder, so bob's add returns Failed,
        // his directory is refused and both listings end with just menu.txt.
        var g = (await alice.Chat.CreateFolderShare("Photos", invited, canAdd: false))!;
        await bob.Until(() => bob.Chat.SharedFolders.Any(f => f.G == g));
        Assert.True(alice.Chat.CanChangeFolder(g));
        Assert.False(bob.Chat.CanChangeFolder(g));
        Assert.IsType<ChatService.FolderAddResult.Failed>(await bob.Chat.AddToFolder(g, FileOf(bob, "mine.txt", "bob's")));
        Assert.False(await bob.Chat.CreateFolder(g, "Bob"));

        await alice.Chat.AddToFolder(g, FileOf(alice, "menu.txt", "soup"));
        await bob.Until(() => Paths(bob, g) == "menu.txt | ");
        Assert.Equal("menu.txt | ", await alice.Loop.Invoke(() => Paths(alice, g)));
    }

    [Fact]
    public async Task AMemberBrowsesTheFolderByDirectoryAndByTab()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob)], canAdd: true))!;
        Assert.True(await alice.Chat.CreateFolder(g, "Docs"));
        Assert.True(await alice.Chat.CreateFolder(g, "Docs/Old"));
        await alice.Chat.AddToFolder(g, FileOf(alice, "report.pdf", "pdf"), dir: "Docs");
        await alice.Chat.AddToFolder(g, FileOf(alice, "beach.jpg", Random(100)));

        // Paths shows full paths, so report.pdf appears as Docs/report.pdf, and both Docs and the
        // nested Docs/Old are listed.
        await bob.Until(() => Paths(bob, g) == "beach.jpg Docs/report.pdf | Docs Docs/Old");
        var (files, dirs) = await bob.Loop.Invoke(() => (bob.Chat.FolderFiles(g), bob.Chat.FolderDirs(g)));
        // A null directory gives the top level with only direct children: Docs but not Docs/Old,
        // beach.jpg but not the file inside Docs.
        var top = Folder.Listing(files, null, dirs);
        Assert.Equal(["Docs"], top.Dirs);
        Assert.Equal(["beach.jpg"], top.Files.Select(f => f.Path));
        // Inside Docs the subdirectory is named relative to it ("Old") while files keep their full
        // path.
        var docs = Folder.Listing(files, "Docs", dirs);
        Assert.Equal(["Old"], docs.Dirs);
        Assert.Equal(["Docs/report.pdf"], docs.Files.Select(f => f.Path));
        // The tabs split the same files, the .jpg under Media and the .pdf under Docs; each tab
        // returns groups, flattened here.
        Assert.Equal(["beach.jpg"], FolderTabs.Media(files).SelectMany(m => m.Files).Select(f => f.Path));
        Assert.Equal(["Docs/report.pdf"], FolderTabs.Docs(files).SelectMany(m => m.Files).Select(f => f.Path));
    }

    [Fact]
    public async Task FilesAndNewVersionsReachEveryMemberAndTheSameBytesAgainAreADuplicate()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob)], canAdd: true))!;
        await bob.Until(() => bob.Chat.SharedFolders.Any(f => f.G == g));

        Assert.IsType<ChatService.FolderAddResult.Added>(await alice.Chat.AddToFolder(g, FileOf(alice, "plan.txt", "v1")));
        Assert.IsType<ChatService.FolderAddResult.Added>(await bob.Chat.AddToFolder(g, FileOf(bob, "todo.txt", "pack")));
        await alice.Until(() => Paths(alice, g) == "plan.txt todo.txt | ");
        await bob.Until(() => Paths(bob, g) == "plan.txt todo.txt | ");

        // copy.txt has plan.txt's bytes ("v1"), so it is refused as a Duplicate naming plan.txt,
        // whatever its own name.
        var dup = await alice.Chat.AddToFolder(g, FileOf(alice, "copy.txt", "v1"));
        Assert.Equal("plan.txt", Assert.IsType<ChatService.FolderAddResult.Duplicate>(dup).Name);
        var plan = await Listed(alice, g, "plan.txt");
        // Passing the listed entry and its directory makes this a new version of plan.txt rather
        // than a second file.
        Assert.IsType<ChatService.FolderAddResult.Added>(
            await alice.Chat.AddToFolder(g, FileOf(alice, "plan.txt", "v2"), plan, plan.Dir));

        // Bob's entry keeps its path and is marked IsUpdate; the listing still holds two files.
        await bob.Until(() => bob.Chat.FolderFiles(g).Any(f => f.Path == "plan.txt" && f.IsUpdate));
        var now = await Listed(bob, g, "plan.txt");
        Assert.Equal("plan.txt todo.txt | ", await bob.Loop.Invoke(() => Paths(bob, g)));
        // The new version's bytes come to the member by themselves.
        await bob.Until(() => bob.Chat.Content.File(now.File.Sha256) != null);
        Assert.Equal("v2", File.ReadAllText(bob.Chat.Content.File(now.File.Sha256)!));

        Assert.IsType<ChatService.FolderAddResult.Failed>(await alice.Chat.AddToFolder("no-such-folder", FileOf(alice, "x.txt", "x")));
    }

    [Fact]
    public async Task OrganisingAFolderIsFollowedOnEveryMembersDevice()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob)], canAdd: true))!;
        Assert.True(await alice.Chat.CreateFolder(g, "Docs"));
        // A second Docs and a name starting with a dot are both refused.
        Assert.False(await alice.Chat.CreateFolder(g, "Docs"));
        Assert.False(await alice.Chat.CreateFolder(g, ".hidden"));
        await alice.Chat.AddToFolder(g, FileOf(alice, "a.txt", "a"), dir: "Docs");
        await alice.Chat.AddToFolder(g, FileOf(alice, "b.txt", "b"));
        await bob.Until(() => Paths(bob, g) == "b.txt Docs/a.txt | Docs");

        // The file is renamed, then its sibling directory; a.txt follows Docs, so bob ends with
        // c.txt, Papers/a.txt and Papers.
        Assert.True(await alice.Chat.MoveInFolder(g, await Listed(alice, g, "b.txt"), "c.txt"));
        Assert.True(await alice.Chat.MoveFolder(g, "Docs", "Papers"));
        await bob.Until(() => Paths(bob, g) == "c.txt Papers/a.txt | Papers");
        var a = await Listed(bob, g, "Papers/a.txt");
        // Bob must hold a.txt's bytes before the removals, or the final check that they leave his
        // device would prove nothing.
        await bob.Until(() => bob.Chat.Content.HasFile(a.File.Sha256));

        alice.Chat.RemoveFromFolder(g, await Listed(alice, g, "c.txt"));
        // Deleting Papers removes a.txt with it, leaving the folder as " | ".
        alice.Chat.DeleteFolder(g, "Papers");
        await bob.Until(() => Paths(bob, g) == " | ");
        // The removed file leaves the member's device too.
        await bob.Until(() => !bob.Chat.Content.HasFile(a.File.Sha256));
    }

    [Fact]
    public async Task AFarMembersFilesComeDownWholeOverTheInternetDataChannel()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await Know(alice, bob);
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob)], canAdd: true))!;
        // Payloads of 300,000 and 200,000 bytes; bob first waits only for both entries to be
        // listed.
        var (doc, picture) = (Random(300_000), Random(200_000));
        await alice.Chat.AddToFolder(g, FileOf(alice, "big.bin", doc));
        await alice.Chat.AddToFolder(g, FileOf(alice, "beach.jpg", picture));
        await bob.Until(() => bob.Chat.FolderFiles(g).Count == 2);

        // Other files come by themselves; a picture waits until asked for.
        var bin = await Listed(bob, g, "big.bin");
        await bob.Until(() => bob.Chat.Content.File(bin.File.Sha256) != null);
        Assert.Equal(doc, File.ReadAllBytes(bob.Chat.Content.File(bin.File.Sha256)!));
        var photo = await Listed(bob, g, "beach.jpg");
        // The picture is neither held nor being fetched until the Download call below.
        Assert.False(await bob.Loop.Invoke(() => bob.Chat.Content.HasFile(photo.File.Sha256) || bob.Chat.IsDownloading(photo.File.Sha256)));

        bob.Chat.Download(photo, g);
        await bob.Until(() => bob.Chat.Content.File(photo.File.Sha256) != null);
        Assert.Equal(picture, File.ReadAllBytes(bob.Chat.Content.File(photo.File.Sha256)!));
    }

    [NearbyFact]
    public async Task APhotoWaitsWhileNoMemberNearbyHoldsItAndComesOverTheLocalSessionOnceItsHolderIsBack()
    {
        // Three nearby-only sides; alice knows both members, but bob and carol never message each
        // other.
        using var alice = new Side("alice", null, nearby: true);
        using var bob = new Side("bob", null, nearby: true);
        using var carol = new Side("carol", null, nearby: true);
        await Know(alice, bob);
        await Know(alice, carol);
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob), MemberOf(carol)], canAdd: true))!;
        var picture = Random(200_000);
        await alice.Chat.AddToFolder(g, FileOf(alice, "beach.jpg", picture));
        await bob.Until(() => bob.Chat.FolderFiles(g).Count == 1);
        await carol.Until(() => carol.Chat.FolderFiles(g).Count == 1);
        var photo = await Listed(bob, g, "beach.jpg");
        var sha = photo.File.Sha256;

        // Alice, who holds it, is away; carol is there but never fetched it.
        alice.Chat.Stop();
        // Alice's chat and nearby service both stop; the wait confirms bob has lost her address
        // and connection before he asks for the photo.
        alice.Nearby.Stop();
        await bob.Until(() => bob.Nearby.Address(alice.Id) == null && !bob.Chat.ConnectedPeers.Contains(alice.Id));
        bob.Chat.Download(photo, g);
        await bob.Until(() => bob.Chat.UnavailableFiles.Contains(sha));
        // StatusOf takes held, downloading and unavailable in that order; not held and unavailable
        // yields Waiting.
        Assert.Equal(FolderFetch.Status.Waiting, await bob.Loop.Invoke(() =>
            FolderFetch.StatusOf(bob.Chat.Content.HasFile(sha), bob.Chat.IsDownloading(sha), bob.Chat.UnavailableFiles.Contains(sha))));
        Assert.Equal("Waiting for someone who has this photo to come online", FolderFetch.Waiting(photo.File.Mime));

        alice.Chat.Start();
        alice.Nearby.Start();
        await bob.Until(() => bob.Chat.Content.File(sha) != null);
        Assert.Equal(picture, File.ReadAllBytes(bob.Chat.Content.File(sha)!));
        Assert.DoesNotContain(sha, bob.Chat.UnavailableFiles);
    }

    [Fact]
    public async Task WhenTheMemberWhoAddedAFileIsAwayTheNextMemberWhoHoldsItIsAskedOverTheInternet()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        using var carol = new Side("carol", inbox.Url);
        await Know(alice, bob);
        await Know(alice, carol);
        await Know(bob, carol);
        // With auto-download off bob never holds plan.pdf, while carol fetches it, so once alice
        // is disposed carol is the only holder bob can ask.
        bob.Chat.AutoDownloadFolders = false;
        var g = (await alice.Chat.CreateFolderShare("Trip", [MemberOf(bob), MemberOf(carol)], canAdd: true))!;
        var doc = Random(100_000);
        await alice.Chat.AddToFolder(g, FileOf(alice, "plan.pdf", doc));
        await bob.Until(() => bob.Chat.FolderFiles(g).Count == 1);
        var plan = await Listed(carol, g, "plan.pdf");
        await carol.Until(() => carol.Chat.Content.HasFile(plan.File.Sha256));
        Assert.False(await bob.Loop.Invoke(() => bob.Chat.Content.HasFile(plan.File.Sha256) || bob.Chat.IsDownloading(plan.File.Sha256)));

        alice.Dispose();
        await bob.Until(() => !bob.Chat.ConnectedPeers.Contains(alice.Id));
        bob.Chat.Download(plan, g);
        await bob.Until(() => bob.Chat.Content.File(plan.File.Sha256) != null, 50);
        Assert.Equal(doc, File.ReadAllBytes(bob.Chat.Content.File(plan.File.Sha256)!));
    }
}

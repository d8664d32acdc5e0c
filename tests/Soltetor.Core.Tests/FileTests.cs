/*
 * Sends files, photo albums, voice notes, places and contact cards between two far contacts and
 * checks what the receiver stores, opens, saves and deletes. Contacts makes the pair, optionally
 * on a different inbox server, by looking bob up by id, sending a request, accepting it and
 * waiting until both sides list the conversation. Write makes reproducible random files inside a
 * side's data directory, and Arrived waits for incoming messages that match a filter. Held limits
 * that filter to messages whose bytes the receiver's content store really has.
 */
using Microsoft.Extensions.DependencyInjection;
using Soltetor.Core.Chat;

namespace Soltetor.Core.Tests;

/// <summary>Files, photos, voice notes, places and cards between two far people.</summary>
[Collection("inbox")]
public class FileTests(Inbox inbox)
{
    /// <summary>Two far people who chat: alice's request, accepted by bob.</summary>
    async Task<(Side Alice, Side Bob)> Contacts(Uri? server = null)
    {
        // A null server means the shared inbox fixture; the relay test passes its own stub server.
        var alice = new Side("alice", server ?? inbox.Url);
        var bob = new Side("bob", server ?? inbox.Url);
        await alice.Online();
        await bob.Online();
        // The request goes to bob's raw id, so it takes the directory lookup and not an invite
        // link.
        alice.Chat.SendChatRequest(await alice.Chat.Target(bob.Id.Raw));
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        bob.Chat.AcceptRequest(alice.Id);
        // Both sides are waited on, because each sees the acceptance at its own time.
        await alice.Until(() => alice.Chat.Conversations.Any(c => c.PeerId == bob.Id.Raw));
        await bob.Until(() => bob.Chat.Conversations.Any(c => c.PeerId == alice.Id.Raw));
        return (alice, bob);
    }

    static string Write(Side side, string name, int size)
    {
        var path = Path.Combine(side.DataDir, name);
        var bytes = new byte[size];
        // The generator is seeded with the size, so equal sizes give equal bytes on every run; for
        // example, both 300_000-byte reports are the same data.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Waits for the messages from the other side that match, read on the loop.</summary>
    static async Task<List<StoredMessage>> Arrived(Side side, Side from, Func<StoredMessage, bool> which, int count = 1)
    {
        // The sender's conversation is found again by id on the receiving side.
        var target = await side.Chat.Target(from.Id.Raw);
        List<StoredMessage> found = [];
        // found is reassigned inside the condition, so the list from the last check that passed is
        // returned; outgoing messages are skipped, and 30 is passed as Until's limit.
        await side.Until(() => (found = side.Chat.Messages(target).Where(m => !m.IsOutgoing && which(m)).ToList()).Count >= count, 30);
        return found;
    }

    /// <summary>
    /// Counts a message only once its file's hash is in the receiver's content store, not merely
    /// when the message row has arrived.
    /// </summary>
    static Func<StoredMessage, bool> Held(Side side) => m => m.File is { } f && side.Chat.Content.HasFile(f.Sha256);

    [Fact]
    public async Task AFileGoesToAFarPersonOverTheDataChannelWhole()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        // No session is open: the file's ring over the inbox has the two connect over the internet.
        await alice.Until(() => alice.Chat.InternetSessionCount(bob.Id) == 0 && bob.Chat.InternetSessionCount(alice.Id) == 0);
        var path = Write(alice, "report.pdf", 300_000);
        var toBob = await alice.Chat.Target(bob.Id.Raw);

        // The path does not exist; the single message checked at the end shows this send left
        // nothing behind.
        alice.Chat.SendFile(Path.Combine(alice.DataDir, "gone.pdf"), toBob);
        alice.Chat.SendFile(path, toBob);

        var got = (await Arrived(bob, alice, Held(bob)))[0];
        Assert.Equal(("report.pdf", "application/pdf"), (got.File!.Name, got.File.Mime));
        // The opened copy matches the sent bytes in full.
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(bob.Chat.OpenableFile(got.File)!));
        // The file that wasn't there is not sent at all.
        await alice.Until(() => alice.Chat.Messages(toBob).Single().State == MessageState.Delivered);
    }

    [Fact]
    public async Task WithTheRelaysQuotaSpentAFileStillComesOverTheDataChannel()
    {
        // Their own inbox, whose relay hands out no pass: only the fallback STUN servers are left.
        await using var spent = await Stubs.InboxServer.StartAsync("http://127.0.0.1:0");
        // The stub's relay flag is set on the instance taken from the server's services before
        // either side signs in.
        spent.Services.GetRequiredService<Stubs.InboxServer>().TurnSpent = true;
        // The stub listens on port 0, so its real address is read from the first bound URL.
        var (alice, bob) = await Contacts(new Uri(spent.Urls.First()));
        using var _ = alice; using var __ = bob;
        var path = Write(alice, "report.pdf", 300_000);

        alice.Chat.SendFile(path, await alice.Chat.Target(bob.Id.Raw));

        var got = (await Arrived(bob, alice, Held(bob)))[0];
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(bob.Chat.OpenableFile(got.File!)!));
    }

    [Fact]
    public async Task PhotosAndAClipGoAsOneAlbumWithTheirCaptionsWhileThePosterStaysBehind()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var toBob = await alice.Chat.Target(bob.Id.Raw);
        var thumb = Convert.ToBase64String([0xFF, 0xD8, 0xFF, 0xE0, 1, 2]);
        var photo = Write(alice, "sea.jpg", 5_000);
        var clip = Write(alice, "waves.mp4", 7_000);
        // As the preview window's send does: the albums planned once, then each prepared item.
        var albums = alice.Chat.PlanAlbums([MimeTypes.Of(photo), MimeTypes.Of(clip)]);
        // The photo goes as the first album item with its caption.
        alice.Chat.SendMediaItem(new(photo, "sea.jpg", "image/jpeg", new MediaInfo("the sea", 640, 480, thumb)), albums[0], toBob);
        // The clip is the second item; its poster stays on alice's side, and the list passed last
        // holds the prepared file that is deleted after the hand-over.
        alice.Chat.SendMediaItem(new(clip, "waves.mp4", "video/mp4", new MediaInfo(null, 640, 360, thumb, 3_000) { Poster = [0xFF, 0xD8, 7] }),
            albums[1], toBob, [clip]);

        // Sorted by album index so got[0] is the photo and got[1] the clip, whatever order they
        // arrived in.
        var got = (await Arrived(bob, alice, Held(bob), 2)).OrderBy(m => m.File!.Media!.Album!.Index).ToList();
        // Grouped puts both items into a single album.
        Assert.Single(MediaRules.Grouped(got));
        Assert.Equal(("sea.jpg", "the sea", 640), (got[0].File!.Name, got[0].File!.Caption, got[0].File!.Media!.Width));
        Assert.Equal(("waves.mp4", 3_000L), (got[1].File!.Name, got[1].File!.Media!.VideoDuration));
        // The poster is kept beside the sender's copy only, and the prepared file handed over is gone.
        Assert.True(File.Exists(Path.Combine(alice.Chat.Content.Root, MediaRules.PosterKey(got[1].File!.Sha256))));
        Assert.False(File.Exists(Path.Combine(bob.Chat.Content.Root, MediaRules.PosterKey(got[1].File!.Sha256))));
        Assert.False(File.Exists(clip));
    }

    [Fact]
    public async Task AVoiceNoteArrivesWithItsWaveAndClockAndOneUnderASecondIsNotSent()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var toBob = await alice.Chat.Target(bob.Id.Raw);
        var note = Write(alice, "note.m4a", 4_000);

        // At 900 ms this note is under a second and is dropped; the 1,500 ms one below is sent.
        alice.Chat.SendVoiceNote(note, 900, [10, 200], toBob);
        alice.Chat.SendVoiceNote(note, 1_500, [10, 200, 90], toBob);

        var got = (await Arrived(bob, alice, Held(bob)))[0].File!;
        Assert.Equal(new VoiceNote(1_500, [10, 200, 90]), got.Voice);
        // A 1,500 ms note shows as 0:02 on the clock.
        Assert.Equal(("audio/mp4", "0:02"), (got.Mime, VoiceNotes.Clock(got.Voice!.Duration)));
        Assert.StartsWith("voice-", got.Name);
        // Alice's chat holds only the note that was sent.
        Assert.Single(alice.Chat.Messages(toBob));
    }

    [Fact]
    public async Task PlacesGoBothWaysAndABadOneIsNotSent()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        // The label is given with spaces around it; Of can return null, so each place is asserted
        // non-null.
        var tower = LocationMessage.Of(48.8584, 2.2945, 25, " Tour Eiffel ")!;
        var harbour = LocationMessage.Of(-33.8568, 151.2153)!;

        // A latitude of 91 is out of range, so this place is never sent.
        alice.Chat.SendLocation(new LocationMessage(91, 0), await alice.Chat.Target(bob.Id.Raw));
        alice.Chat.SendLocation(tower, await alice.Chat.Target(bob.Id.Raw));
        bob.Chat.SendLocation(harbour, await bob.Chat.Target(alice.Id.Raw));

        var atBob = (await Arrived(bob, alice, m => m.Attachment is MessageAttachment.Location)).Single();
        var atAlice = (await Arrived(alice, bob, m => m.Attachment is MessageAttachment.Location)).Single();
        // The received place equals the sent one, and its text is the fixed location label.
        Assert.Equal(("📍 Location", tower), (atBob.Text, ((MessageAttachment.Location)atBob.Attachment!).Place));
        Assert.Equal(harbour, ((MessageAttachment.Location)atAlice.Attachment!).Place);
        // Only the valid place is stored as outgoing in alice's chat.
        Assert.Single(alice.Chat.Messages(await alice.Chat.Target(bob.Id.Raw)), m => m.IsOutgoing);
    }

    [Fact]
    public void APlaceSearchAnswerBecomesRowsAndABrokenOneNone()
    {
        // Of the four entries, a non-numeric lat drops the second and the fourth repeats the
        // first; numeric lat and lon values are also accepted.
        var rows = MapSearch.FromNominatim("""
            [{"lat":"48.8584","lon":"2.2945","name":"Tour Eiffel","address":{"city":"Paris","state":"Île-de-France","country":"France"}},
             {"lat":"north","lon":"1","name":"Nowhere"},
             {"lat":1.5,"lon":2,"display_name":"Somewhere, Else"},
             {"lat":"48.8584","lon":"2.2945","name":"Tour Eiffel","address":{"city":"Paris","state":"Île-de-France","country":"France"}}]
            """);

        // A named result joins city, state and country as its second part; a display_name result
        // keeps the part before the first comma and has no second part.
        Assert.Equal([new MapSearch.Row("Tour Eiffel", "Paris, Île-de-France, France", 48.8584, 2.2945),
            new MapSearch.Row("Somewhere", null, 1.5, 2)], rows);
        // A body that is not JSON gives no rows instead of failing.
        Assert.Empty(MapSearch.FromNominatim("<html>429</html>"));
    }

    [Fact]
    public async Task MyCardArrivesAsACardToSaveAndAContactsCardIsTheirOwn()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        // The card alice has of bob is the one bob gives himself.
        Assert.Equal(bob.Chat.MyCard(), alice.Chat.CardOf(bob.Id));

        alice.Chat.SendContact(alice.Chat.MyCard()!, await alice.Chat.Target(bob.Id.Raw));

        var got = (await Arrived(bob, alice, m => m.Attachment is MessageAttachment.Contact)).Single();
        var card = ((MessageAttachment.Contact)got.Attachment!).Card;
        // The message text names the card's owner.
        Assert.Equal(("Contact: alice", alice.Chat.MyCard()), (got.Text, card));
        Assert.True(await bob.Chat.SaveContact(card));
        Assert.False(await bob.Chat.SaveContact(bob.Chat.MyCard()!));
    }

    [Fact]
    public async Task AReceivedFileOpensAsANamedCopyAndSavesToDownloadsUnderAFreeName()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var path = Write(alice, "notes.txt", 1_000);
        alice.Chat.SendFile(path, await alice.Chat.Target(bob.Id.Raw));
        var file = (await Arrived(bob, alice, Held(bob)))[0].File!;

        // The openable copy keeps the original file name, not the hash it is stored under.
        var open = bob.Chat.OpenableFile(file)!;
        Assert.Equal("notes.txt", Path.GetFileName(open));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(open));
        // Downloads is read from the home folder: bob's own for this test.
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME is changed for the whole process, so the finally block puts it back even when an
        // assertion fails.
        Environment.SetEnvironmentVariable("HOME", bob.DataDir);
        try
        {
            var first = await bob.Chat.SaveToDownloadsAsync(file);
            var second = await bob.Chat.SaveToDownloadsAsync(file);
            Assert.Equal(Path.Combine(bob.DataDir, "Downloads", "Soltetor", "notes.txt"), first);
            // A second save of the same file takes the next free name with a counter.
            Assert.Equal("notes (2).txt", Path.GetFileName(second));
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(second!));
            // A hash the store does not hold gives null from saving as well as from opening.
            Assert.Null(await bob.Chat.SaveToDownloadsAsync(file with { Sha256 = new string('0', 64) }));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
        Assert.Null(bob.Chat.OpenableFile(file with { Sha256 = new string('0', 64) }));
        // Trailing dots and spaces are ignored, so this name is treated as an .exe, while a name
        // whose last extension is .txt is not.
        Assert.True(FileSafety.IsProgram("setup.EXE. "));
        Assert.False(FileSafety.IsProgram("setup.exe.txt"));
    }

    [Fact]
    public async Task AWaitingFileComesOnRetry()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var toBob = await alice.Chat.Target(bob.Id.Raw);
        alice.Chat.SendFile(Write(alice, "plan.pdf", 200_000), toBob);
        var got = (await Arrived(bob, alice, Held(bob)))[0];
        // Alice has heard that it arrived, so nothing of hers tries to reach bob again.
        await alice.Until(() => alice.Chat.Messages(toBob).Single(m => m.File != null).State >= MessageState.Delivered);
        // Bob's network drops and comes back; then his copy goes missing: the file waits for alice.
        bob.Chat.NetworkChanged(false);
        // With the network down, bob's connected peers empty out before it comes back.
        await bob.Until(() => bob.Chat.ConnectedPeers.Count == 0);
        bob.Chat.NetworkChanged(true);
        await bob.Online();
        // In one step on bob's loop, before any of its own tries sees the copy missing.
        Assert.Equal("Waiting for alice…", await bob.Loop.Invoke(() =>
        {
            // Removing the bytes and reading the note in one loop step means the note is read with
            // the copy already gone.
            bob.Chat.Content.Remove(got.File!.Sha256);
            return bob.Chat.WaitingNote(got, "alice");
        }));

        // Retrying asks alice for the file again, and the wait below allows 10 as Until's limit.
        bob.Chat.RetryWaitingFile(got);

        // At once, not at the next round of the program's own tries.
        await bob.Until(() => bob.Chat.Content.HasFile(got.File!.Sha256), 10);
    }

    [Fact]
    public async Task AChatsMediaAndFilesLeaveOutADeletedOneAndItsBytes()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var toBob = await alice.Chat.Target(bob.Id.Raw);
        alice.Chat.SendFile(Write(alice, "sea.png", 2_000), toBob);
        alice.Chat.SendFile(Write(alice, "list.csv", 3_000), toBob);
        var got = await Arrived(bob, alice, Held(bob), 2);
        var fromAlice = await bob.Chat.Target(alice.Id.Raw);
        var list = got.Single(m => m.File!.Name == "list.csv");
        var open = bob.Chat.OpenableFile(list.File!)!;

        // Deleting for oneself removes the stored bytes and the opened copy, which the wait
        // checks.
        bob.Chat.DeleteForMe(list);

        await bob.Until(() => !bob.Chat.Content.HasFile(list.File!.Sha256) && !File.Exists(open));
        // Messages marked deleted are left out, so only the photo remains among the shared files.
        var shared = bob.Chat.Messages(fromAlice).Where(m => m.File != null && !m.IsDeleted).ToList();
        Assert.Equal("sea.png", Assert.Single(shared).File!.Name);
    }
}

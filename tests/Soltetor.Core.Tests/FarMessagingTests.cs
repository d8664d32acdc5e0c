/*
 * Drives chat services that sign in to a shared inbox server, taking people through chat requests,
 * acceptance, declining, blocking, delivery states, removal, shared cards and leaving. Pair brings
 * two fresh sides online, and Contacts then runs the request-and-accept handshake so a test starts
 * from a working chat. Results arrive asynchronously, so assertions wait on conditions with
 * Side.Until instead of checking once, and Listed polls the directory for up to 20 seconds. Every
 * test disposes the sides it creates through using declarations.
 */
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Internet;

namespace Soltetor.Core.Tests;

/// <summary>Contacts, chat requests and texts between two people on different networks, through the inbox stand-in.</summary>
[Collection("inbox")]
public class FarMessagingTests(Inbox inbox)
{
    /// <summary>The link "Copy invite link" makes (Pages.Contacts builds the card the same way).</summary>
    static string InviteLink(Side side) => new ContactCard(side.Id, side.Identity.PublicKey,
        ((Account.State.Ready)side.Account.Current).Profile.DisplayName, side.Identity.AgreementPublicKey).InviteLink;

    /// <summary>
    /// Builds a person target from the peer id alone, with an empty name and an empty list, and
    /// returns that side's stored messages for it.
    /// </summary>
    static IReadOnlyList<StoredMessage> Chat(Side side, SoltetorId peer) =>
        side.Chat.Messages(ChatTarget.Person(peer, "", []));

    /// <summary>
    /// Null when the chat holds no messages; later tests use this to check that a chat has been
    /// taken away.
    /// </summary>
    static StoredMessage? Last(Side side, SoltetorId peer) => Chat(side, peer).LastOrDefault();

    /// <summary>
    /// True once side holds an incoming request whose PeerId equals the raw id string of by.
    /// </summary>
    static bool Asked(Side side, Side by) => side.Chat.Requests.Any(r => r.PeerId == by.Id.Raw);

    /// <summary>The mail a side holds on the server until it is read: a marker file each.</summary>
    static int Held(Side side) =>
        new DirectoryInfo(Path.Combine(side.DataDir, "HeldMail")) is { Exists: true } held ? held.GetFiles().Length : 0;

    /// <summary>Waits until the directory lists the id, or no longer does.</summary>
    async Task Listed(SoltetorId id, bool listed = true)
    {
        // A new directory client is made for each wait, aimed at the fixture's inbox.
        var directory = new SoltetorDirectory(inbox.Url);
        // The loop runs while the lookup result disagrees with the wanted state, polling every 50
        // ms; with listed false it keeps polling as long as the lookup still finds the id.
        for (var end = DateTime.UtcNow.AddSeconds(20); (await directory.LookupAsync(id) != null) != listed; await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException(id + (listed ? " was not listed" : " stayed listed"));
    }

    /// <summary>Two people, each signed in to the inbox.</summary>
    async Task<(Side, Side)> Pair()
    {
        var alice = new Side("alice", inbox.Url);
        var bob = new Side("bob", inbox.Url);
        // The sides come online one after the other, and the caller owns both and must dispose
        // them.
        await alice.Online();
        await bob.Online();
        return (alice, bob);
    }

    /// <summary>Alice opened bob's invite link and asked; bob accepted.</summary>
    async Task<(Side, Side, ChatTarget)> Contacts()
    {
        var (alice, bob) = await Pair();
        // A target opened from bob's invite link already carries bob's id and display name.
        var target = await alice.Chat.Target(InviteLink(bob));
        alice.Chat.SendChatRequest(target);
        // Bob can only accept after his request list holds alice's request, so the wait must come
        // first.
        await bob.Until(() => Asked(bob, alice));
        bob.Chat.AcceptRequest(alice.Id);
        // The wait lets callers send on the returned target straight away as contacts.
        await alice.Until(() => alice.Chat.CanChat(bob.Id));
        return (alice, bob, target);
    }

    // The start's networking: sign in, publish, send what waited.
    [Fact]
    public async Task OnStartTheInboxSignsInPublishesAndSendsWhatWasQueued()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        // Alice must be listed before her chat is stopped, so the sign-in and publishing are done
        // first.
        await Listed(alice.Id);
        var target = await alice.Chat.Target(InviteLink(bob));
        // With the chat stopped, the two sends below are stored and queued instead of going out.
        alice.Chat.Stop();
        alice.Chat.Send("written", target);
        alice.Chat.Send("offline", target);
        // Exactly two messages, both Pending, shows that nothing left while the chat was stopped.
        await alice.Until(() => Chat(alice, bob.Id) is { Count: 2 } queued && queued.All(m => m.State == MessageState.Pending));
        var offLoop = false;
        // Records whether any Changed notification was raised while not on alice's loop; once it
        // is true, the |= keeps it true.
        alice.Chat.Changed += () => offLoop |= !alice.Loop.IsCurrent;

        alice.Chat.Start();

        // Bob receives both queued texts in the order they were written.
        await bob.Until(() => Chat(bob, alice.Id).Select(m => m.Text).SequenceEqual(["written", "offline"]));
        await alice.Until(() => Chat(alice, bob.Id).All(m => m.State == MessageState.Delivered));
        Assert.False(offLoop);
    }

    // A chat started by Soltetor ID, looked up in the directory.
    [Fact]
    public async Task ATextToAFarPersonArrivesAsARequestThroughTheInbox()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        // Bob must be listed first, because the raw id below is resolved through the directory.
        await Listed(bob.Id);

        var target = await alice.Chat.Target(bob.Id.Raw);
        alice.Chat.Send("hello bob", target);

        // A first text to someone who isn't a contact arrives on bob's side as a request from
        // alice, carrying her name.
        await bob.Until(() => Asked(bob, alice));
        Assert.Equal("hello bob", Last(bob, alice.Id)?.Text);
        Assert.Equal("alice", bob.Chat.Requests.Single().Name);
    }

    [Fact]
    public async Task StartingAChatNamesWhatIsWrongWithTheId()
    {
        using var alice = new Side("alice", inbox.Url);
        // A local helper that expects Target to throw and returns only the reason carried by the
        // exception.
        async Task<ChatService.StartChatError> Error(Side side, string text) =>
            (await Assert.ThrowsAsync<ChatService.StartChatException>(() => side.Chat.Target(text))).Reason;

        Assert.Equal(ChatService.StartChatError.OwnId, await Error(alice, alice.Id.Raw));
        Assert.Equal(ChatService.StartChatError.OwnId, await Error(alice, InviteLink(alice)));
        Assert.Equal(ChatService.StartChatError.Invalid, await Error(alice, "not an id"));
        // A freshly generated identity was never published, so the directory has no record of it.
        Assert.Equal(ChatService.StartChatError.NotFound, await Error(alice, Identity.Identity.Generate().Id.Raw));
        // Carol's side points at a server address on port 1 of the loopback, which the test uses
        // to get the Unreachable reason.
        using var cut = new Side("carol", new Uri("http://127.0.0.1:1"));
        Assert.Equal(ChatService.StartChatError.Unreachable, await Error(cut, alice.Id.Raw));
    }

    // The invite link one side makes opens a chat on the other, with no directory needed.
    [Fact]
    public async Task AnInviteLinkOpensAChatWithItsMaker()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;

        var target = await alice.Chat.Target(InviteLink(bob));
        // The link alone supplies bob's id and name, and no directory lookup is involved.
        Assert.Equal((bob.Id, "bob"), (target.PeerId!.Value, target.Name));
        // Opening a target does not make them contacts: the text below goes out as a request.
        Assert.False(alice.Chat.CanChat(bob.Id));
        alice.Chat.Send("from your link", target);

        await bob.Until(() => Last(bob, alice.Id)?.Text == "from your link");
    }

    // Accepted, each is listed in the other's contacts.
    [Fact]
    public async Task AnAcceptedRequestOpensTheChatOnBothSides()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        ChatTarget? opened = null;
        // Records the target that alice's service hands out when bob accepts.
        alice.Chat.RequestAccepted += t => opened = t;

        alice.Chat.SendChatRequest(await alice.Chat.Target(InviteLink(bob)));
        await bob.Until(() => Asked(bob, alice));
        // While the request is pending, alice has it as sent and bob can't chat yet.
        Assert.True(alice.Chat.HasSentRequest(bob.Id));
        Assert.False(bob.Chat.CanChat(alice.Id));
        bob.Chat.AcceptRequest(alice.Id);

        await alice.Until(() => opened != null);
        Assert.Equal(bob.Id, opened!.PeerId);
        Assert.True(alice.Chat.CanChat(bob.Id));
        Assert.True(bob.Chat.CanChat(alice.Id));
        // Each side names the other by the display name carried in the exchange.
        Assert.Contains(alice.Chat.Conversations, c => c.PeerId == bob.Id.Raw && c.Name == "bob");
        Assert.Contains(bob.Chat.Conversations, c => c.PeerId == alice.Id.Raw && c.Name == "alice");
    }

    [Fact]
    public async Task AReplyToARequestAcceptsItOnBothSides()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        alice.Chat.SendChatRequest(await alice.Chat.Target(InviteLink(bob)));
        await bob.Until(() => Asked(bob, alice));

        // ChatTarget.Of turns the pending request into a target; replying to it accepts the
        // request, which the waits below confirm on both sides.
        bob.Chat.Send("hi alice", ChatTarget.Of(bob.Chat.Requests.Single())!);

        await alice.Until(() => alice.Chat.CanChat(bob.Id) && Last(alice, bob.Id)?.Text == "hi alice");
        Assert.True(bob.Chat.CanChat(alice.Id));
    }

    [Fact]
    public async Task NotNowDeclinesAndAskingAgainBringsTheRequestBack()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        alice.Chat.SendChatRequest(await alice.Chat.Target(InviteLink(bob)));
        await bob.Until(() => Asked(bob, alice));

        // Not now declines toward alice and moves the request into bob's hidden requests.
        bob.Chat.NotNow(bob.Chat.Requests.Single());
        await alice.Until(() => alice.Chat.SentRequests.Single().IsDeclined);
        Assert.Contains(bob.Chat.HiddenRequests, r => r.PeerId == alice.Id.Raw);

        // Asking again resends alice's request and clears its declined flag.
        alice.Chat.AskAgain(bob.Id);
        await bob.Until(() => Asked(bob, alice));
        Assert.False(alice.Chat.SentRequests.Single().IsDeclined);
        bob.Chat.NotNow(bob.Chat.Requests.Single());
        await alice.Until(() => alice.Chat.SentRequests.Single().IsDeclined);
        // Asking again is only for one's own request: bob has none to alice.
        bob.Chat.AskAgain(alice.Id);
        // Bob's call changes nothing: he still has no sent requests and exactly one hidden
        // request.
        await bob.Until(() => bob.Chat.SentRequests.Count == 0 && bob.Chat.HiddenRequests.Count == 1);
    }

    [Fact]
    public async Task BlockingARequestDeclinesItAndBlocksThem()
    {
        var (alice, bob) = await Pair();
        using var a = alice; using var b = bob;
        alice.Chat.SendChatRequest(await alice.Chat.Target(InviteLink(bob)));
        await bob.Until(() => Asked(bob, alice));

        // Blocking a request reaches alice as a decline, like Not now, and also blocks her on
        // bob's side.
        bob.Chat.BlockRequest(bob.Chat.Requests.Single());

        await alice.Until(() => alice.Chat.SentRequests.Single().IsDeclined);
        Assert.True(bob.Chat.IsBlocked(alice.Id));
        // Neither a conversation nor a request for alice remains in bob's lists.
        Assert.Null(bob.Chat.Conversations.Concat(bob.Chat.Requests).FirstOrDefault(c => c.PeerId == alice.Id.Raw));
    }

    // A far text: on the server while they are away, delivered, read; the held mail goes once read.
    [Fact]
    public async Task AFarTextMovesFromTheServerToReadAndItsHeldMailGoes()
    {
        var (alice, bob, target) = await Contacts();
        using var a = alice; using var b = bob;
        // With bob's chat stopped, alice's text can only wait on the server.
        bob.Chat.Stop();

        alice.Chat.Send("hi", target);
        // A text of only spaces is not stored; the list pattern below allows exactly one message.
        alice.Chat.Send("   ", target);
        await alice.Until(() => Chat(alice, bob.Id) is [{ State: MessageState.OnServer }]);
        bob.Chat.Start();
        await bob.Until(() => Last(bob, alice.Id)?.Text == "hi");
        await alice.Until(() => Last(alice, bob.Id)?.State == MessageState.Delivered);
        // After delivery but before reading, bob keeps one held-mail marker.
        Assert.Equal(1, Held(bob));

        // Bob counts as reading only when the app is in front and alice's chat is the open
        // conversation; then the Read state reaches alice and the marker goes.
        bob.Chat.IsInFront = true;
        bob.Chat.ActiveConversation = alice.Id.Raw;

        await alice.Until(() => Last(alice, bob.Id)?.State == MessageState.Read);
        Assert.Equal(0, Held(bob));
    }

    // Also the info page's menu as InfoPage builds it.
    [Fact]
    public async Task ABlockedContactsTextsAreDroppedUntilUnblocked()
    {
        var (alice, bob, target) = await Contacts();
        using var a = alice; using var b = bob;
        // The menu is built from bob's Nearby block state, so it shows whether a block set through
        // Chat is also seen there.
        InfoRules.Entry BlockEntry() => InfoRules.Menu(new InfoRules.Context(false, IsBlocked: bob.Nearby.IsBlocked(alice.Id)))
            .Single(e => e is InfoRules.Entry.Block or InfoRules.Entry.Unblock);
        Assert.Equal(InfoRules.Entry.Block, BlockEntry());
        Assert.Equal("alice", bob.Chat.Conversations.Single().Name);

        bob.Chat.Block(alice.Id, "alice");
        Assert.Equal(InfoRules.Entry.Unblock, BlockEntry());
        alice.Chat.Send("blocked", target);
        // Taken in (held on the server until read) and dropped.
        await bob.Until(() => Held(bob) == 1);
        bob.Chat.Unblock(alice.Id);
        alice.Chat.Send("unblocked", target);

        await bob.Until(() => Last(bob, alice.Id)?.Text == "unblocked");
        // The text sent while blocked stays dropped after unblocking; only the later one shows.
        Assert.DoesNotContain(Chat(bob, alice.Id), m => m.Text == "blocked");
    }

    [Fact]
    public async Task RemovingAContactTakesTheChatAway()
    {
        var (alice, bob, target) = await Contacts();
        using var a = alice; using var b = bob;
        alice.Chat.Send("hi", target);
        await bob.Until(() => Last(bob, alice.Id) != null);

        // Removing the contact clears the conversation, its messages and the saved card.
        bob.Chat.RemoveContact(alice.Id);

        await bob.Until(() => bob.Chat.Conversations.Count == 0 && Last(bob, alice.Id) == null);
        Assert.False(bob.Chat.HasCard(alice.Id));
    }

    // Carol's card, shared by alice, saved by bob and then messaged.
    [Fact]
    public async Task ASharedCardCanBeSavedAndMessaged()
    {
        var (alice, bob, target) = await Contacts();
        using var a = alice; using var b = bob;
        using var carol = new Side("carol", inbox.Url);
        await carol.Online();

        // MyCard returns carol's own card, which alice sends as an attachment in her chat with
        // bob.
        alice.Chat.SendContact(carol.Chat.MyCard()!, target);
        await bob.Until(() => Last(bob, alice.Id)?.Attachment is MessageAttachment.Contact);
        var card = ((MessageAttachment.Contact)Last(bob, alice.Id)!.Attachment!).Card;
        // Saving one's own card fails, and saving the received card succeeds.
        Assert.False(await bob.Chat.SaveContact(bob.Chat.MyCard()!));
        Assert.True(await bob.Chat.SaveContact(card));
        // After saving, a target opened by carol's raw id carries the name from the card.
        Assert.Equal("carol", (await bob.Chat.Target(carol.Id.Raw)).Name);
        // The card's Uri opens a target just as an invite link does, and the text reaches carol as
        // a request from bob.
        bob.Chat.Send("hi carol", await bob.Chat.Target(card.AsCard.Uri));

        await carol.Until(() => carol.Chat.Requests.Any(r => r.PeerId == bob.Id.Raw && r.Name == "bob"));
    }

    [Fact]
    public async Task LeavingTellsContactsForgetsTheRecordAndDeletesTheData()
    {
        var (alice, bob, _) = await Contacts();
        using var a = alice; using var b = bob;
        var id = alice.Id;
        await Listed(id);
        // An empty log file is written so the check below can show that only it survives the
        // deletion.
        File.WriteAllText(Path.Combine(alice.DataDir, "soltetor.log"), "");

        // The leave call tells contacts first; after that the services are disposed before the
        // account data is deleted.
        await alice.Chat.LeaveSoltetorAsync();
        alice.Nearby.Dispose();
        alice.Chat.Dispose();
        alice.Account.DeleteEverything(alice.DataDir);

        await bob.Until(() => bob.Chat.HasLeft(id));
        Assert.False(bob.Chat.CanChat(id));
        await Listed(id, false);
        // The data directory is left holding the log file and nothing else.
        Assert.Equal(["soltetor.log"], Directory.EnumerateFileSystemEntries(alice.DataDir).Select(Path.GetFileName));
        // With everything deleted, the account goes back to needing onboarding.
        Assert.IsType<Account.State.NeedsOnboarding>(alice.Account.Current);
    }
}

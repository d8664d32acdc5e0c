using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Internet;

namespace Soltetor.Core.Tests;

/// <summary>The chat list: Alice's chats with Bob (through the inbox) and with people who are away.</summary>
[Collection("inbox")]
public sealed class ChatListTests(Inbox inbox) : IDisposable
{
    /// <summary>
    /// Both sign in to the shared inbox. xUnit makes a new instance, and so new sides, for each
    /// test.
    /// </summary>
    readonly Side alice = new("alice", inbox.Url), bob = new("bob", inbox.Url);
    /// <summary>
    /// Set only by Meet, and used only by the tests that call it.
    /// </summary>
    ChatTarget toBob = null!, toAlice = null!;

    public void Dispose() { alice.Dispose(); bob.Dispose(); }

    /// <summary>Alice writes "hello bob" and Bob accepts her request.</summary>
    async Task Meet() => (toBob, toAlice) = await ChatTests.Contacts(alice, bob);

    /// <summary>A chat with someone who is not around: what Alice writes there stays on her side.</summary>
    static ChatTarget Away(Side someone) => ChatTarget.Person(someone.Id, "someone", someone.Identity.PublicKey);

    static string AFile(Side s, string text)
    {
        // The same file name each time, so a second call overwrites the first file.
        var path = Path.Combine(s.DataDir, "notes.txt");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task TheChipsFilterTheListByUnreadGroupsAndArchived()
    {
        await Meet();
        using var carol = new Side("carol", null);
        var group = await alice.Chat.CreateGroup("Tea", [GroupMember.Of(bob.Id, bob.Identity.PublicKey, "bob", GroupMember.Member)]);
        alice.Chat.Send("hi carol", Away(carol));
        bob.Chat.Send("unread one", toAlice);
        // Three chats (Bob, the group and Carol), with one unread message from Bob.
        await alice.Until(() => alice.Chat.Conversations.Count == 3
            && alice.Chat.Conversations.Single(c => c.PeerId == bob.Id.Raw).UnreadCount == 1);
        alice.Chat.SetArchived(carol.Id.Raw, true);
        await alice.Until(() => alice.Chat.Archived.Count == 1);

        var list = alice.Chat.Conversations.Concat(alice.Chat.Archived).ToList();
        // A chat marked unread by hand counts as unread both in the filter and in the count.
        var marked = new HashSet<string> { group!.Conversation }; // marked unread by hand
        string[] Shown(ChatFilter.Kind kind) => [.. ChatFilter.Apply(kind, list, marked).Select(c => c.PeerId).Order()];
        Assert.Equal(new[] { bob.Id.Raw, group.Conversation }.Order(), Shown(ChatFilter.Kind.All));
        Assert.Equal(new[] { bob.Id.Raw, group.Conversation }.Order(), Shown(ChatFilter.Kind.Unread));
        Assert.Equal([group.Conversation], Shown(ChatFilter.Kind.Groups));
        Assert.Equal([carol.Id.Raw], Shown(ChatFilter.Kind.Archived));
        // Two: Bob's chat and the marked group.
        Assert.Equal(2, ChatFilter.UnreadChats(alice.Chat.Conversations, alice.Chat.Requests.Count, marked));
    }

    [Fact]
    public async Task MarkingReadSendsTheReceiptAndDropsTheHeldMail()
    {
        await Meet();
        // Bob's held copy of Alice's first message.
        var held = new HeldMail(Path.Combine(bob.DataDir, "HeldMail"));
        Assert.Contains(alice.Id.Raw, held.Conversations());
        Assert.Equal(1, bob.Chat.Conversations.Single().UnreadCount);

        // Marking read sends Alice a read receipt and drops the held mail for that chat.
        bob.Chat.MarkAllRead(toAlice.Conversation);
        await alice.Until(() => alice.Chat.Messages(toBob).Single().State == MessageState.Read);
        Assert.Equal(0, bob.Chat.Conversations.Single().UnreadCount);
        Assert.Empty(held.Conversations());
    }

    [Fact] // and the harmless mistake of this family
    public async Task ArchivingMovesAChatOutOfTheListAndBack()
    {
        await Meet();
        bob.Chat.SetArchived(toAlice.Conversation, true);
        // An id no chat has changes nothing.
        bob.Chat.SetArchived("no such chat", true);
        await bob.Until(() => bob.Chat.Archived.Count == 1);
        Assert.Empty(bob.Chat.Conversations);

        // A new message doesn't bring an archived chat back into the list.
        alice.Chat.Send("still archived?", toBob);
        await bob.Until(() => bob.Chat.Messages(toAlice).Count == 2);
        Assert.Empty(bob.Chat.Conversations);

        bob.Chat.SetArchived(toAlice.Conversation, false);
        await bob.Until(() => bob.Chat.Conversations.Count == 1);
        Assert.Empty(bob.Chat.Archived);
    }

    [Fact]
    public async Task DeletingAChatTakesItsFilesOnlyWhenNoOtherChatHoldsThem()
    {
        using var carol = new Side("carol", null);
        using var dave = new Side("dave", null);
        var path = AFile(alice, "shopping list");
        // The same file is sent into two chats.
        alice.Chat.SendFile(path, Away(carol));
        alice.Chat.SendFile(path, Away(dave));
        await alice.Until(() => alice.Chat.Conversations.Count == 2);
        var file = alice.Chat.Messages(Away(carol)).Single().File!;
        var opened = alice.Chat.OpenableFile(file)!;
        Assert.Equal("shopping list", File.ReadAllText(opened));

        alice.Chat.DeleteChat(carol.Id.Raw);
        await alice.Until(() => alice.Chat.Conversations.Count == 1);
        Assert.Empty(alice.Chat.Messages(Away(carol)));
        // The file is still held by the chat with Dave.
        Assert.True(alice.Chat.Content.HasFile(file.Sha256));

        alice.Chat.DeleteChat(dave.Id.Raw);
        // Once the last chat holding it is gone, the file leaves both the store and the disk.
        await alice.Until(() => !alice.Chat.Content.HasFile(file.Sha256) && !File.Exists(opened));
        Assert.Empty(alice.Chat.Conversations);
    }

    [Fact]
    public async Task ClearingAChatEmptiesItButKeepsItInTheList()
    {
        using var carol = new Side("carol", null);
        alice.Chat.Send("one", Away(carol));
        alice.Chat.SendFile(AFile(alice, "notes"), Away(carol));
        await alice.Until(() => alice.Chat.Messages(Away(carol)).Count == 2);
        var sha = alice.Chat.Messages(Away(carol))[1].File!.Sha256;

        alice.Chat.ClearConversation(carol.Id.Raw);
        // Clearing also removes the chat's files.
        await alice.Until(() => alice.Chat.Messages(Away(carol)).Count == 0 && !alice.Chat.Content.HasFile(sha));
        Assert.Equal(carol.Id.Raw, alice.Chat.Conversations.Single().PeerId);
    }

    [Fact]
    public async Task RefreshingAsksWhoHasTheAppOpen()
    {
        await Meet();
        // Before Refresh, Bob is not listed as having the app open.
        Assert.DoesNotContain(bob.Id, alice.Chat.OpenApps);
        await alice.Chat.Refresh();
        await alice.Until(() => alice.Chat.OpenApps.Contains(bob.Id));
    }

    [Fact]
    public async Task StarredMessagesGatherFromEveryChatAndLeadBackToTheirMessage()
    {
        await Meet();
        using var carol = new Side("carol", null);
        alice.Chat.Send("for carol", Away(carol));
        await alice.Until(() => alice.Chat.Messages(Away(carol)).Count == 1);
        alice.Chat.SetStarred(alice.Chat.Messages(toBob).Single(), true);
        alice.Chat.SetStarred(alice.Chat.Messages(Away(carol)).Single(), true);
        await alice.Until(() => alice.Chat.Starred().Count == 2);

        // All starred messages, Bob's chat first, then Carol's.
        Assert.Equal(new[] { "hello bob", "for carol" }, alice.Chat.Starred().Select(m => m.Text));
        // Given a conversation, only that chat's starred messages are listed.
        var one = Assert.Single(alice.Chat.Starred(carol.Id.Raw));
        // A row opens the chat it names at the message it names.
        var chat = alice.Chat.Conversations.Single(c => c.PeerId == one.PeerId);
        Assert.Contains(alice.Chat.Messages(ChatTarget.Of(chat)!), m => m.Id == one.Id);
    }
}

using System.Text;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Tests;

/// <summary>What the app's start, tray, badge and notifications rest on in the library.</summary>
[Collection("inbox")]
public class StartTests(Inbox inbox)
{
    /// <summary>Two people on the inbox who have accepted each other; alice's chat with bob.</summary>
    async Task<(Side, Side, ChatTarget)> Contacts()
    {
        var alice = new Side("alice", inbox.Url);
        var bob = new Side("bob", inbox.Url);
        await alice.Online();
        await bob.Online();
        var toBob = await alice.Chat.Target(bob.Id.Raw);
        alice.Chat.SendChatRequest(toBob);
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        bob.Chat.AcceptRequest(alice.Id);
        await alice.Until(() => alice.Chat.CanChat(bob.Id));
        return (alice, bob, toBob);
    }

    [Fact]
    public void AFirstLaunchOnboardsALaterOneOpensTheSameAccountAndOneThatCannotOpenItSaysWhy()
    {
        var dir = Directory.CreateTempSubdirectory("soltetor-start-").FullName;
        var key = Path.Combine(dir, "files", "identity.bin.key");
        var identity = Path.Combine(dir, "files", "identity.bin");
        try
        {
            // AppServices' account, off Windows; MainWindow.Show picks the screen from its state.
            var first = new Account(dir, "pc", new FileKeyProtector(key));
            Assert.IsType<Account.State.NeedsOnboarding>(first.Current);
            first.Create("Alice");
            var made = Assert.IsType<Account.State.Ready>(first.Current);

            var again = new Account(dir, "pc", new FileKeyProtector(key));
            var read = Assert.IsType<Account.State.Ready>(again.Current);
            Assert.Equal((made.Identity.Id, "Alice", first.Device), (read.Identity.Id, read.Profile.DisplayName, again.Device));

            // "Couldn't open Soltetor", with the reason: the key file gone, or sealed by DPAPI elsewhere.
            File.Delete(key);
            Assert.Equal("The identity's key file is missing",
                Assert.IsType<Account.State.Failed>(new Account(dir, "pc", new FileKeyProtector(key)).Current).Message);
            File.WriteAllBytes(identity, [.. Encoding.ASCII.GetBytes("KDP1"), .. File.ReadAllBytes(identity)[4..]]);
            Assert.Equal("The stored identity was sealed on another computer or account",
                Assert.IsType<Account.State.Failed>(new Account(dir, "pc", new FileKeyProtector(key)).Current).Message);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AnInviteHandedToTheAppIsFoundInEachFormItTakesAndABadOneIsRefused()
    {
        var bob = Identity.Identity.Generate();
        var card = new ContactCard(bob.Id, bob.PublicKey, "Bob Ray", bob.AgreementPublicKey);

        // OnStartup joins the arguments; the second copy hands over card.Uri; the web page's link; a pasted text.
        Assert.Equal(card, ContactCard.Find(string.Join(" ", new[] { card.Uri })));
        Assert.Equal(card, ContactCard.Find(card.Uri));
        Assert.Equal(card, ContactCard.Parse(card.InviteLink));
        Assert.Equal(card, ContactCard.Find("Add me: " + card.InviteLink.Replace("https://invite", "HTTPS://INVITE") + "."));

        // Another key than the ID's, another version, a broken escape, and a device link are not invites.
        var other = Identity.Identity.Generate();
        Assert.Null(ContactCard.Parse(card.Uri.Replace(Enc.B64Url(bob.PublicKey), Enc.B64Url(other.PublicKey))));
        Assert.Null(ContactCard.Parse(card.Uri.Replace("v=0", "v=9")));
        Assert.Null(ContactCard.Parse(card.Uri.Replace("Bob%20Ray", "Bob%2")));
        Assert.Null(ContactCard.Find(new DeviceLink.Request(bob.Id, Enc.B64Url(new byte[16])).Uri));
    }

    [Fact]
    public async Task QuittingStopsTheServicesAndTellsContactsTheAppClosed()
    {
        var (alice, bob, _) = await Contacts();
        using var a = alice; using var b = bob;
        // A later launch signs in and says the app is open.
        alice.Chat.Stop();
        alice.Chat.Start();
        await bob.Until(() => bob.Chat.OpenApps.Contains(alice.Id));

        // Tray › Quit: App.Quit → AppServices.Dispose.
        alice.Nearby.Dispose();
        alice.Chat.Dispose();

        Assert.False(alice.Chat.ServerConnected);
        await bob.Until(() => !bob.Chat.OpenApps.Contains(alice.Id));
    }

    [Fact]
    public async Task TheBadgeCountsUnreadChatsAndRequestsAndMarkReadTakesOneOff()
    {
        var (alice, bob, toBob) = await Contacts();
        using var a = alice; using var b = bob;
        using var carol = new Side("carol", inbox.Url);
        await carol.Online();
        var alerts = new List<Alert>();
        bob.Chat.Notify += alert => { lock (alerts) alerts.Add(alert); };

        alice.Chat.Send("one", toBob);
        alice.Chat.Send("two", toBob);
        carol.Chat.Send("hello?", await carol.Chat.Target(bob.Id.Raw));
        await bob.Until(() => bob.Chat.Requests.Count == 1
            && bob.Chat.Conversations.Any(c => c.PeerId == alice.Id.Raw && c.UnreadCount == 2));
        Assert.Equal(2, await bob.Loop.Invoke(() => bob.Chat.Badge));
        lock (alerts) Assert.Contains(new Alert("Chat request from carol", "hello?", carol.Id.Raw, CanReply: false), alerts);

        // The toast's Mark as read (ShellView.MarkRead).
        bob.Chat.MarkAllRead(alice.Id.Raw);
        await bob.Until(() => bob.Chat.Badge == 1);
        await alice.Until(() => alice.Chat.Messages(toBob).All(m => m.State == MessageState.Read));
    }

    [Fact]
    public async Task AnArrivingMessageIsNotifiedWithItsTextHiddenWhenAskedAndTheToastsReplyIsSent()
    {
        var (alice, bob, toBob) = await Contacts();
        using var a = alice; using var b = bob;
        var alerts = new List<Alert>();
        bob.Chat.Notify += alert => { lock (alerts) alerts.Add(alert); };
        Settings.Open(bob.DataDir).Set(Settings.HideContentKey, true);

        alice.Chat.Send("the code is 1234", toBob);
        await bob.Until(() => { lock (alerts) return alerts.Count > 0; });
        var alert = alerts.Single();
        Assert.Equal(new Alert("alice", "the code is 1234", alice.Id.Raw), alert);
        // ShellView.ShowAlert: with the lock on or the content hidden, the toast shows LockRule.Hide's face.
        var shown = Settings.HideNotificationContent(bob.DataDir) ? LockRule.Hide(alert) : alert;
        Assert.Equal((LockRule.HiddenTitle, LockRule.HiddenMessage, false), (shown.Title, shown.Text, shown.CanReply));

        // The toast's Reply (App.HandleToast): ShellView.TargetOf the alert's conversation, then Send.
        var target = ChatTarget.Of(bob.Chat.Conversations.Single(c => c.PeerId == alert.Conversation))!;
        bob.Chat.Send(" ", target);
        bob.Chat.Send("on my way", target);
        await alice.Until(() => alice.Chat.Messages(toBob).Any(m => m.Text == "on my way"));
        Assert.Equal(["the code is 1234", "on my way"], (await bob.Loop.Invoke(() => bob.Chat.Messages(target))).Select(m => m.Text));
    }
}

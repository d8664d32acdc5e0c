using Soltetor.Core.Chat;

namespace Soltetor.Core.Tests;

[Collection("inbox")]
public class FarMessagingTests(Inbox inbox)
{
    [Fact]
    public async Task ATextToAFarPersonArrivesAsARequestThroughTheInbox()
    {
        using var alice = new Side("alice", inbox.Url);
        using var bob = new Side("bob", inbox.Url);
        await alice.Until(() => alice.Chat.ServerConnected);
        await bob.Until(() => bob.Chat.ServerConnected);

        var target = await alice.Chat.Target(bob.Id.Raw);
        alice.Chat.Send("hello bob", target);

        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
    }
}

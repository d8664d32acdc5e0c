using Soltetor.Core.Calls;
using Soltetor.Core.Chat;
using Soltetor.Core.Session;
using SIPSorceryMedia.Abstractions;

namespace Soltetor.Core.Tests;

/// <summary>Voice and video calls between two contacts, signalled through the inbox or a nearby session.</summary>
[Collection("inbox")]
public class CallTests(Inbox inbox)
{
    /// <summary>
    /// A side signed in to the shared inbox.
    /// </summary>
    async Task<Side> Online(string name)
    {
        var side = new Side(name, inbox.Url);
        await side.Online();
        return side;
    }

    /// <summary>Makes two people contacts who may call: a's request, accepted by b.</summary>
    static async Task Befriend(Side a, Side b)
    {
        a.Chat.SendChatRequest(await a.Chat.Target(b.Id.Raw));
        await b.Until(() => b.Chat.Requests.Any(r => r.PeerId == a.Id.Raw));
        b.Chat.AcceptRequest(a.Id);
        var toB = await a.Chat.Target(b.Id.Raw);
        // Waits only until a can call b. Nothing on b's side is checked.
        await a.Until(() => a.Chat.CanCall(toB));
    }

    async Task<(Side Alice, Side Bob)> Contacts()
    {
        var (alice, bob) = (await Online("alice"), await Online("bob"));
        await Befriend(alice, bob);
        return (alice, bob);
    }

    static CallState State(Side side) => side.Chat.Calls!.State;

    /// <summary>
    /// When a message is given, the phase and the message must match at the same moment.
    /// </summary>
    static Task Phase(Side side, CallPhase phase, string? message = null) =>
        side.Until(() => State(side).Phase == phase && (message == null || State(side).Message == message));

    /// <summary>
    /// The call lines of side's chat with peer: event messages whose ids are "call-" followed by
    /// the call id.
    /// </summary>
    static IEnumerable<StoredMessage> Lines(Side side, Side peer) =>
        side.Chat.Messages(ChatTarget.Person(peer.Id, "", [])).Where(m => m.IsEvent && m.Id.StartsWith("call-"));

    /// <summary>A program with no call engine attached (CanTakeCalls kept): its ChatService rings through its own notification.</summary>
    static void WithoutEngine(Side side) =>
        typeof(ChatService).GetProperty(nameof(ChatService.Calls))!.SetValue(side.Chat, null);

    [Fact]
    public async Task AVoiceCallRingsIsAnsweredCarriesSoundMutesAndHangsUp()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;

        alice.Chat.Calls!.Start(bob.Id, video: false);
        await Phase(bob, CallPhase.Incoming);
        Assert.Equal(("alice", false, alice.Id), (State(bob).PeerName, State(bob).IsVideo, State(bob).Peer));
        Assert.Equal(CallPhase.Outgoing, State(alice).Phase);

        bob.Chat.Calls!.Accept();
        await Phase(alice, CallPhase.Active);
        await Phase(bob, CallPhase.Active);
        // Alice's tone arrives decoded at Bob's speaker, and Bob's at hers.
        await bob.Until(() => bob.Devices.Audio!.Played.Length > 48_000 / 5 && bob.Devices.Audio.Played.Max() > 4000);
        await alice.Until(() => alice.Devices.Audio!.Played.Length > 48_000 / 5);

        alice.Chat.Calls.ToggleMute();
        await alice.Until(() => State(alice).IsMuted);
        // Half a second for sound already sent to arrive. After that, nothing new must play in the
        // next half second.
        await Task.Delay(500);
        var heard = bob.Devices.Audio!.Played.Length;
        await Task.Delay(500);
        Assert.Equal(heard, bob.Devices.Audio.Played.Length);

        alice.Chat.Calls.HangUp();
        // Bob sees Ended with "Call ended" first, then both sides go back to Idle.
        await Phase(bob, CallPhase.Ended, "Call ended");
        await Phase(bob, CallPhase.Idle);
        await Phase(alice, CallPhase.Idle);
    }

    [NearbyFact]
    public async Task ACallBetweenNearbyContactsIsSignalledOverTheirSession()
    {
        using var alice = new Side("alice", null, nearby: true);
        using var bob = new Side("bob", null, nearby: true);
        await alice.Until(() => alice.Nearby.Peers.Any(p => p.Id == bob.Id), 30);
        var seen = alice.Nearby.Peers.Single(p => p.Id == bob.Id);
        alice.Chat.SendChatRequest(ChatTarget.Person(seen.Id, seen.DisplayName, seen.PublicKey));
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        bob.Chat.AcceptRequest(alice.Id);
        await alice.Until(() => alice.Chat.CanCall(ChatTarget.Person(seen.Id, seen.DisplayName, seen.PublicKey)));

        alice.Chat.Calls!.Start(bob.Id, video: false);
        await Phase(bob, CallPhase.Incoming);
        bob.Chat.Calls!.Accept();
        await Phase(alice, CallPhase.Active);
        await alice.Until(() => alice.Devices.Audio!.Played.Length > 0);
    }

    [Fact]
    public async Task AVideoCallShowsTheCameraAndBlackWhileItIsOff()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        alice.Chat.Calls!.Start(bob.Id, video: true);
        await Phase(bob, CallPhase.Incoming);
        bob.Chat.Calls!.Accept();
        await Phase(bob, CallPhase.Active);
        VideoSample? seen = null;
        // The frame handler is attached on Bob's loop.
        await bob.Loop.Invoke(() => ((SipCallConnection)bob.Chat.Calls.Connection!).RemoteVideo += frame => seen = frame);

        // Alice's bars, then black while her camera is off, then the bars again.
        await bob.Until(() => seen is { } f && f.Sample.Max() > 150);
        alice.Chat.Calls.ToggleCamera();
        await alice.Until(() => !State(alice).IsCameraOn);
        await bob.Until(() => seen is { } f && f.Sample.Max() < 30);
        alice.Chat.Calls.ToggleCamera();
        await bob.Until(() => seen is { } f && f.Sample.Max() > 150);
    }

    [Fact]
    public async Task ADeclinedCallEndsOnBothSidesWithoutAMissedLine()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        alice.Chat.Calls!.Start(bob.Id, video: false);
        await Phase(bob, CallPhase.Incoming);

        bob.Chat.Calls!.Decline();
        await Phase(alice, CallPhase.Ended, "Declined");
        await Phase(bob, CallPhase.Idle);
        // A declined call leaves no call line on Bob's side.
        Assert.Empty(await bob.Loop.Invoke(() => Lines(bob, alice).ToList()));
    }

    [Fact]
    public async Task ACallerWhoGivesUpLeavesAMissedCallLineAndNotification()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        var alerts = new List<Alert>();
        bob.Chat.Notify += alerts.Add;
        alice.Chat.Calls!.Start(bob.Id, video: true);
        await Phase(bob, CallPhase.Incoming);
        var call = State(bob).CallId;

        alice.Chat.Calls.HangUp();
        await bob.Until(() => Lines(bob, alice).Any(m => m.Id == "call-" + call && m.Text == "Missed video call"));
        var alert = Assert.Single(alerts);
        // One alert, for a call that is no longer ringing.
        Assert.Equal(("alice", "Missed video call", call, false), (alert.Title, alert.Text, alert.Call!.CallId, alert.Call.Ringing));
    }

    [Fact]
    public async Task ASecondCallerHearsBusyAndTwoWhoCallAtOnceShareOneCall()
    {
        var (alice, bob) = await Contacts();
        using var carol = await Online("carol");
        using var _ = alice; using var __ = bob;
        await Befriend(carol, bob);

        // Glare: each calls the other. Bob, offline, keeps his offer in his queue until Alice's
        // offer is out, and they cross as he signs in; the larger call id rings on the other side.
        await bob.Loop.Invoke(bob.Chat.Stop);
        bob.Chat.Calls!.Start(alice.Id, video: false);
        alice.Chat.Calls!.Start(bob.Id, video: false);
        // Alice's offer must exist before Bob signs in, so that the two offers cross.
        await alice.Until(() => alice.Chat.Calls.Connection?.HasLocalOffer == true);
        bob.Chat.Start();
        // One side Outgoing and the other Incoming, in either order, both with the same call id.
        await bob.Until(() => new[] { State(alice).Phase, State(bob).Phase }.Order().SequenceEqual([CallPhase.Outgoing, CallPhase.Incoming])
                              && State(alice).CallId == State(bob).CallId);

        carol.Chat.Calls!.Start(bob.Id, video: false);
        // Carol is told Bob is busy, and Bob's call stays with Alice.
        await Phase(carol, CallPhase.Ended, "Busy on another call");
        Assert.Equal(alice.Id, State(bob).Peer);
    }

    [Fact]
    public async Task WithoutItsInboxACallUsesTheFallbackServersAndItsOfferWaitsForSignIn()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        // Signed in, the servers are the inbox's TURN pass.
        var servers = await alice.Chat.Calls!.IceServers();
        Assert.Contains(Stubs.InboxServer.TurnUrl, servers.Single().Urls);
        Assert.NotNull(servers.Single().Credential);

        await alice.Loop.Invoke(alice.Chat.Stop);
        // Signed out, the only entry is the public STUN server.
        Assert.Equal(["stun:stun.cloudflare.com:3478"], (await alice.Chat.Calls.IceServers()).Single().Urls);
        alice.Chat.Calls.Start(bob.Id, video: false);
        // A second in which the offer must not reach Bob while Alice is signed out.
        await Task.Delay(1000);
        Assert.Equal(CallPhase.Idle, State(bob).Phase);

        // Signing in sends the held offer, with the call id Alice already has.
        alice.Chat.Start();
        await Phase(bob, CallPhase.Incoming);
        Assert.Equal(State(alice).CallId, State(bob).CallId);
    }

    [Fact]
    public async Task OnlyAContactCanBeCalled()
    {
        using var alice = await Online("alice");
        using var dave = await Online("dave");
        Assert.False(alice.Chat.CanCall(ChatTarget.Person(dave.Id, "dave", [])));
        alice.Chat.Calls!.Start(dave.Id, video: false);
        // Start does nothing for someone who isn't a contact. The state is read on Alice's loop.
        Assert.Equal(CallPhase.Idle, await alice.Loop.Invoke(() => State(alice).Phase));
    }

    [Fact]
    public async Task WithoutAnEngineTheChatRingsThroughItsNotificationAndAcceptsThroughCallAccepted()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        WithoutEngine(bob);
        var alerts = new List<Alert>();
        bob.Chat.Notify += alerts.Add;
        (Identity.SoltetorId, CallSignal.Offer)? accepted = null;
        bob.Chat.CallAccepted += (peer, offer) => accepted = (peer, offer);

        alice.Chat.Calls!.Start(bob.Id, video: false);
        await bob.Until(() => alerts.Any(a => a.Call is { Ringing: true }));
        var ring = alerts.Single().Call!;
        Assert.Equal((alice.Id.Raw, State(alice).CallId), (ring.Peer, ring.CallId));

        bob.Chat.AcceptCall(ring.CallId);
        await bob.Until(() => accepted != null);
        // The handler receives the caller and an offer whose Call is the ringing call's id.
        Assert.Equal((alice.Id, ring.CallId), (accepted!.Value.Item1, accepted.Value.Item2.Call));
    }

    [Fact]
    public async Task WithoutAnEngineADeclineEndsTheCallerAndAnAcceptWithNoHandlerIsMissed()
    {
        var (alice, bob) = await Contacts();
        using var _ = alice; using var __ = bob;
        WithoutEngine(bob);
        var alerts = new List<Alert>();
        var notices = new List<string>();
        bob.Chat.Notify += alerts.Add;
        bob.Chat.Notice += notices.Add;

        alice.Chat.Calls!.Start(bob.Id, video: false);
        await bob.Until(() => alerts.Count == 1);
        bob.Chat.DeclineCall(alerts[0].Call!.CallId);
        await Phase(alice, CallPhase.Ended, "Declined");
        await bob.Until(() => Lines(bob, alice).Any(m => m.Id == "call-" + alerts[0].Call!.CallId));
        await Phase(alice, CallPhase.Idle);

        alice.Chat.Calls.Start(bob.Id, video: false);
        await bob.Until(() => alerts.Count == 2);
        // Accepted with no CallAccepted handler: the call becomes a missed line and the notice
        // "The call ended".
        bob.Chat.AcceptCall(alerts[1].Call!.CallId);
        await bob.Until(() => Lines(bob, alice).Any(m => m.Id == "call-" + alerts[1].Call!.CallId && m.Text == "Missed voice call"));
        Assert.Equal(["The call ended"], notices);
        // An id no call has: the same notice, nothing else.
        bob.Chat.AcceptCall("no-such-call");
        // Exactly one more notice, so the count goes from 1 to 2.
        await bob.Until(() => notices.Count == 2);
    }
}

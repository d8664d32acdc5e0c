/*
 * Checks the secure session handshake alone: identities from random 32-byte seeds, a loopback
 * listener, and one identity dialing it while naming the peer id it expects. A matching id gives
 * two sessions that know each other's id and carry a message; a wrong one fails the dial with
 * IdentityMismatchException.
 */
using System.Net;
using System.Net.Sockets;
using Soltetor.Core;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Tests;

public class FoundationTests
{
    [Fact]
    public async Task TwoSessionsHandshakeOverLoopbackAndCarryAMessage()
    {
        var alice = Identity.Identity.FromSeed(Crypto.RandomBytes(32));
        var bob = Identity.Identity.FromSeed(Crypto.RandomBytes(32));
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = listener.AcceptTcpClientAsync();
        var dialing = SecureSession.InitiateAsync((IPEndPoint)listener.LocalEndpoint, alice, bob.Id);
        using var responder = await SecureSession.RespondAsync(await accepted, bob);
        using var initiator = await dialing;
        listener.Stop();

        Assert.Equal(bob.Id, initiator.RemoteId);
        Assert.Equal(alice.Id, responder.RemoteId);
        await initiator.SendAsync(new SessionMessage.Typing());
        Assert.IsType<SessionMessage.Typing>(await responder.ReceiveAsync());
    }

    [Fact]
    public async Task AHandshakeWithTheWrongPeerIsRefused()
    {
        var alice = Identity.Identity.FromSeed(Crypto.RandomBytes(32));
        var bob = Identity.Identity.FromSeed(Crypto.RandomBytes(32));
        var someoneElse = Identity.Identity.FromSeed(Crypto.RandomBytes(32));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = listener.AcceptTcpClientAsync();
        var dialing = SecureSession.InitiateAsync((IPEndPoint)listener.LocalEndpoint, alice, someoneElse.Id);
        // The responder runs on its own and its exceptions are dropped; only the initiator's
        // refusal is asserted.
        _ = Task.Run(async () => { try { await SecureSession.RespondAsync(await accepted, bob); } catch { } });
        await Assert.ThrowsAsync<IdentityMismatchException>(() => dialing);
        listener.Stop();
    }
}

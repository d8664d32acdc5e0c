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
        _ = Task.Run(async () => { try { await SecureSession.RespondAsync(await accepted, bob); } catch { } });
        await Assert.ThrowsAsync<IdentityMismatchException>(() => dialing);
        listener.Stop();
    }

    [Fact]
    public void AnAccountWrittenWithTheFileKeyIsReadBackByAFreshAccount()
    {
        var dir = Directory.CreateTempSubdirectory("soltetor-account-").FullName;
        var key = Path.Combine(dir, "files", "identity.bin.key");
        var first = new Account(dir, "test", new FileKeyProtector(key));
        Assert.IsType<Account.State.NeedsOnboarding>(first.Current);
        first.Create("Alice");
        var made = Assert.IsType<Account.State.Ready>(first.Current);

        var again = new Account(dir, "test", new FileKeyProtector(key));
        var read = Assert.IsType<Account.State.Ready>(again.Current);
        Assert.Equal(made.Identity.Id, read.Identity.Id);
        Assert.Equal("Alice", read.Profile.DisplayName);

        // Without its key file the sealed identity can't be opened.
        File.Delete(key);
        Assert.IsType<Account.State.Failed>(new Account(dir, "test", new FileKeyProtector(key)).Current);
    }
}

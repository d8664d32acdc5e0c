using Soltetor.Core.Calls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;
using Soltetor.Stubs.CallDevices;

namespace Soltetor.Core.Tests;

/// <summary>
/// One person's program: Account, ChatService, NearbyService and the call engine, made and wired
/// as the app's AppServices.Start wires them, each over a data folder of its own.
/// </summary>
public sealed class Side : IDisposable
{
    public string DataDir { get; }
    public Account Account { get; }
    public EventLoop Loop { get; } = new("test-chat");
    public NearbyService Nearby { get; }
    public ChatService Chat { get; }
    public PlainCallDevices Devices { get; } = new();
    public Identity.Identity Identity => ((Account.State.Ready)Account.Current).Identity;
    public SoltetorId Id => Identity.Id;

    /// <param name="server">The inbox stand-in's address, or null for none.</param>
    /// <param name="nearby">Start the nearby network parts: only inside .ci/run's network namespace.</param>
    public Side(string name, Uri? server, bool nearby = false)
    {
        DataDir = Directory.CreateTempSubdirectory("soltetor-" + name + "-").FullName;
        Account = new Account(DataDir, name, new FileKeyProtector(Path.Combine(DataDir, "files", "identity.bin.key")));
        if (Account.Current is Account.State.NeedsOnboarding) Account.Create(name);
        var ready = (Account.State.Ready)Account.Current;

        Nearby = new NearbyService(DataDir, Account.Device.Id);
        Chat = new ChatService(DataDir, Account.Device, Loop) { Server = server };
        var engine = new CallEngine(Loop, new SipCallConnectionFactory(Devices));
        Chat.AttachCalls(engine);
        Chat.AddressLookup = Nearby.Address;
        Chat.OwnDeviceAddressLookup = Nearby.OwnDeviceAddress;
        Chat.IsBlocked = Nearby.IsBlocked;
        Chat.Block = Nearby.Block;
        Chat.Unblock = id => Nearby.Unblock(id.Raw);
        Chat.OwnDeviceSeen += device => Account.OwnDeviceSeen(device);
        Nearby.IncomingConnection = Chat.Accept;
        Nearby.PeersChanged += Chat.PeersChanged;
        Nearby.OwnDevicesChanged += Chat.OwnDevicesChanged;

        Chat.Configure(ready.Identity, ready.Profile.DisplayName, ready.Profile.Info);
        Nearby.Configure(ready.Identity, ready.Profile);
        Chat.Start();
        if (nearby) Nearby.Start();
    }

    /// <summary>Waits until this side is signed in to its inbox and listed in the directory.</summary>
    public Task Online() =>
        Until(() => Chat.ServerConnected && Settings.Open(DataDir).Get<long?>("directoryPublishedAt") != null);

    /// <summary>Waits until the condition, read on the chat's loop, holds.</summary>
    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Loop.Invoke(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not come true");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        try { Nearby.Dispose(); } catch { }
        try { Chat.Dispose(); } catch { }
        Loop.Dispose();
        try { Directory.Delete(DataDir, true); } catch { }
    }
}

/// <summary>
/// A test that starts nearby discovery: it runs only inside the network namespace that .ci/run
/// makes (SOLTETOR_NETNS=1), so that its broadcast and multicast never leave the machine.
/// </summary>
public sealed class NearbyFactAttribute : FactAttribute
{
    public static bool InNamespace => Environment.GetEnvironmentVariable("SOLTETOR_NETNS") == "1";

    public NearbyFactAttribute()
    {
        if (!InNamespace) Skip = "runs only inside .ci/run's network namespace";
    }
}

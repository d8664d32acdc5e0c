/*
 * Builds and owns the app's long-lived services for one data directory. The constructor applies
 * any pending backup restore, picks a key protector for the platform, and opens the account and
 * lock. The first Start call wires the nearby and chat services together through delegates and
 * events, then starts networking. Network changes and user refreshes both rescan nearby peers and
 * notify chat, and Dispose hangs up a live call on the event loop before tearing the services
 * down.
 */
using Soltetor.Core.Calls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Soltetor.App.Calls;


namespace Soltetor.App;

/// <summary>
/// The long-lived services: the account and the chat/nearby runtime.
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Set on the first Start so Chat.Start and Nearby.Start run once, while configuration is
    /// reapplied on every call.
    /// </summary>
    private bool _started;

    public AppServices(string dataDir)
    {
        DataDir = dataDir;
        _refresher = new Refresher<RefreshOutcome>(RefreshNow);
        // The restore runs before Account is created so the account reads restored files; a
        // failure is logged and startup continues with the existing data.
        try { BackupManager.ApplyPendingRestore(dataDir); }
        catch (Exception e) { Log.Error("App", "Restore failed", e); }
        // Windows uses DPAPI; other platforms keep the key in a file under the data directory.
        IKeyProtector machineProtector = OperatingSystem.IsWindows()
            ? new DpapiProtector()
            : new FileKeyProtector(Path.Combine(dataDir, "files", "identity.bin.key"));
        Account = new Account(dataDir, Environment.MachineName, machineProtector);
        Lock = new AppLock(dataDir);
    }

    public string DataDir { get; }
    public Soltetor.Core.Identity.Account Account { get; }
    public AppLock Lock { get; }
    /// <summary>
    /// Null until Start runs, which is why OnNetworkChanged, RefreshNow and Dispose use
    /// null-conditional access.
    /// </summary>
    public NearbyService Nearby { get; private set; } = null!;
    public ChatService Chat { get; private set; } = null!;
    public EventLoop Loop { get; } = new("soltetor-chat");

    /// <summary>Called with the unlocked identity; builds/updates the services and (once) starts networking.</summary>
    public void Start(Identity identity, Profile profile)
    {
        // A null Chat marks the first call, so the services, call engine and event wiring are
        // built only once.
        if (Chat == null)
        {
            Nearby = new NearbyService(DataDir, Account.Device.Id);
            Chat = new ChatService(DataDir, Account.Device, Loop);
            var calls = new SipCallConnectionFactory(new WindowsCallDevices());
            var engine = new CallEngine(Loop, calls);
            Chat.AttachCalls(engine);
            CallUi.Attach(engine, calls);
            // Chat reaches nearby's addresses, block list and own-device tracking only through
            // these delegates, and Nearby hands incoming connections and peer changes back to
            // Chat.
            Chat.AddressLookup = Nearby.Address;
            Chat.OwnDeviceAddressLookup = Nearby.OwnDeviceAddress;
            Chat.IsBlocked = Nearby.IsBlocked;
            Chat.Block = Nearby.Block;
            Chat.Unblock = id => Nearby.Unblock(id.Raw);
            Chat.OwnDeviceSeen += device => Account.OwnDeviceSeen(device);
            Nearby.IncomingConnection = Chat.Accept;
            Nearby.PeersChanged += Chat.PeersChanged;
            Nearby.OwnDevicesChanged += Chat.OwnDevicesChanged;
            // These events can fire before Start has built the services.
            NetworkChange.NetworkAddressChanged += (_, _) => OnNetworkChanged();
            NetworkChange.NetworkAvailabilityChanged += (_, _) => OnNetworkChanged();
        }
        // Later calls just fold in current identity + profile.
        Chat.Configure(identity, profile.DisplayName, profile.Info);
        Nearby.Configure(identity, profile);
        if (_started)
            return;
        _started = true;
        LinkPreviewFetcher.Thumbnailer = Soltetor.App.Controls.Thumbnails.LinkThumbnail;
        Chat.Start();
        Nearby.Start();
    }

    private void OnNetworkChanged()
    {
        // Chat is told in both cases so it can react to going offline; a rescan only happens when
        // a network is present.
        bool hasNetwork = NearbyService.HasNetwork;
        Chat?.NetworkChanged(hasNetwork);
        if (hasNetwork)
            Nearby?.Rescan();
    }

    /// <summary>User-initiated refresh: rescan the network and refresh chat.</summary>
    public Task<RefreshOutcome> Refresh() => _refresher.RunAsync();

    /// <summary>True while a refresh is running (across all callers).</summary>
    public bool IsRefreshing => _refresher.IsRunning;

    private readonly Refresher<RefreshOutcome> _refresher;

    /// <summary>
    /// Errors and the 10-second timeout on the chat refresh are logged rather than thrown. The
    /// outcome depends only on current network availability, so a failed refresh still reports Done
    /// while online.
    /// </summary>
    private async Task<RefreshOutcome> RefreshNow()
    {
        try
        {
            Nearby?.Rescan();
            if (Chat != null)
                await Chat.Refresh().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception e)
        {
            Log.Error("App", "Refresh failed", e);
        }
        return NearbyService.HasNetwork ? RefreshOutcome.Done : RefreshOutcome.Offline;
    }

    public void Dispose()
    {
        // Any exception during shutdown is swallowed, so Dispose never throws.
        try
        {
            // End any live call and let the event loop process the hangup before the
            // services go away.
            CallEngine? engine = Chat?.Calls;
            if (engine is not null && engine.State is CallState { IsInCall: true })
            {
                engine.HangUp();
                // Yield to the loop so the hangup processes; bounded, never hangs shutdown.
                Loop.Invoke(() => { }).Wait(TimeSpan.FromSeconds(1));
            }
            Nearby?.Dispose();
            Chat?.Dispose();
            // The shared mDNS hub is stopped only after both services are disposed.
            MdnsHub.Shared.Stop();
        }
        catch
        {
        }
    }
}

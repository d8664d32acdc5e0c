/*
 * Wraps one LocalDiscovery. It keeps the latest peer list that discovery reports, filters out
 * blocked peers before raising PeersChanged, and decides when our advert is published. Visibility
 * and the blocked map (raw id to display name) persist in Settings and are loaded by the
 * constructor. Configure creates discovery lazily and may run before or after Start, and both
 * paths end in UpdateAdvertising. UpdateAdvertising advertises only while the service is running,
 * visible and has an advert. Stop halts advertising and browsing but keeps the discovery object,
 * so Start can resume it.
 */
namespace Soltetor.Core.Nearby;

using Chat;
using Identity;

// The per-network layer over one discovery service: own advertisement,
// visibility and blocked peers (see func.md §5.10). Dedup is mDNS's job;
// visibility is enforced on OUR side (not advertising is not a connect).
public sealed class NearbyService : IDisposable
{
    readonly Settings _settings;
    readonly string _deviceId;
    LocalDiscovery? _discovery;
    NearbyAdvert? _advert;
    /// <summary>
    /// Makes Start and Stop idempotent, and tells Configure whether a newly created discovery
    /// should begin browsing.
    /// </summary>
    bool _running;

    /// <summary>
    /// A new dictionary replaces this one on each change instead of the old one being edited, so a
    /// map already handed out stays unchanged.
    /// </summary>
    public IReadOnlyDictionary<string, string> Blocked { get; private set; }
    public bool IsVisible { get; private set; }
    public IReadOnlyList<NearbyAdvert> Peers { get; private set; } = Array.Empty<NearbyAdvert>();
    // The peers the UI actually lists: network-visible, not blocked.
    public IReadOnlyList<NearbyAdvert> VisiblePeers =>
        Peers.Where(p => !Blocked.ContainsKey(p.Id.Raw)).ToList();

    // Fired with the FILTERED list
    public event Action<IReadOnlyList<NearbyAdvert>>? PeersChanged;
    public event Action<IReadOnlyList<NearbyAdvert>>? OwnDevicesChanged;
    public event Action? Changed;
    public Action<System.Net.Sockets.TcpClient>? IncomingConnection { get; set; }

    public NearbyService(string dataDir, string deviceId)
    {
        _settings = Settings.Open(dataDir);
        _deviceId = deviceId;
        Blocked = _settings.Get("nearby.blocked", new Dictionary<string, string>());
        IsVisible = _settings.Get("nearby.visible", true);
    }

    public System.Net.IPEndPoint? Address(SoltetorId id) => _discovery?.Address(id);
    public System.Net.IPEndPoint? OwnDeviceAddress(string device) => _discovery?.OwnDeviceAddress(device);
    public bool IsBlocked(SoltetorId id) => Blocked.ContainsKey(id.Raw);
    public bool IsNearby(SoltetorId id) => Peers.Any(p => p.Id == id);

    // Create the service (or reuse it) and refresh our own advertisement.
    public void Configure(Soltetor.Core.Identity.Identity identity, Profile profile)
    {
        if (_discovery is null)
        {
            _discovery = new LocalDiscovery(identity.Id, _deviceId)
            {
                IncomingConnection = c => (IncomingConnection ?? (x => x.Dispose()))(c)
            };
            _discovery.PeersChanged += found =>
            {
                // The unfiltered list is stored so that unblocking can show a peer again without
                // waiting for a new discovery event.
                Peers = found;
                PeersChanged?.Invoke(VisiblePeers);
                Changed?.Invoke();
            };
            _discovery.OwnDevicesChanged += own => OwnDevicesChanged?.Invoke(own);
            // Covers the case where Start ran before the first Configure.
            if (_running) _discovery.StartBrowsing();
        }

        var advert = new NearbyAdvert(identity, profile, _deviceId);
        // The advert is re-sent only when the new one compares unequal to the current one.
        if (advert != _advert)
        {
            _advert = advert;
            UpdateAdvertising();
        }
    }

    public void Start()
    {
        if (_running) return;
        _running = true;
        _discovery?.StartBrowsing();
        UpdateAdvertising();
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _discovery?.StopAdvertising();
        _discovery?.StopBrowsing();
    }

    // Sockets lie on sleep/network change: cycle the browse path (RPC Rescan).
    public void Rescan()
    {
        if (_running) _discovery?.Rescan();
    }

    // True when the platform cannot say.
    public static bool HasNetwork
    {
        get
        {
            // Any failure while querying the platform counts as having a network.
            try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }
    }

    public void ChangeVisibility(bool visible)
    {
        // The value is stored and applied again even when it has not changed.
        IsVisible = visible;
        _settings.Set("nearby.visible", visible);
        UpdateAdvertising();
        Changed?.Invoke();
    }

    // A blocked peer is hidden instantly, no re-handshake.
    public void Block(SoltetorId id, string name)
    {
        var map = new Dictionary<string, string>(Blocked) { [id.Raw] = name };
        SaveBlocked(map);
    }

    public void Unblock(string rawId)
    {
        var map = new Dictionary<string, string>(Blocked);
        // Removing an unknown id changes nothing, but the map is still saved and the events still
        // fire.
        map.Remove(rawId);
        SaveBlocked(map);
    }

    void SaveBlocked(Dictionary<string, string> map)
    {
        Blocked = map;
        _settings.Set("nearby.blocked", map);
        // Listeners get the re-filtered list at once, which is how a newly blocked peer disappears
        // from view.
        PeersChanged?.Invoke(VisiblePeers);
        Changed?.Invoke();
    }

    void UpdateAdvertising()
    {
        if (_discovery is null) return;
        if (_running && IsVisible && _advert is not null)
            _discovery.Advertise(_advert);
        else
            _discovery.StopAdvertising();
    }

    /// <summary>
    /// Only stops browsing and advertising; the discovery object stays in place.
    /// </summary>
    public void Dispose() => Stop();
}

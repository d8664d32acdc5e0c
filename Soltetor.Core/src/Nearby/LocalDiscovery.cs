using System.Net;
using System.Net.Sockets;
using Soltetor.Core.Identity;
using Makaretu.Dns;
using Soltetor.Core.Log;

namespace Soltetor.Core.Nearby;

/// <summary>
/// Finds, advertises on and lists the Soltetor devices on the local network. An advert rides
/// in the mDNS TXT record of a _soltetor._tcp service, with a beacon alongside it. Incoming
/// connections arrive on the advertised TCP port.
///
/// One person can run several devices under the same identity at once (e.g. a tablet and
/// a laptop logged into one account). <see cref="OwnDevicesChanged"/> lets the UI tell the
/// user's own other devices apart from unrelated people on the same network.
/// </summary>
public sealed class LocalDiscovery : IDisposable
{
    private readonly object _gate = new();
    private readonly MdnsHub _hub = MdnsHub.Shared;

    public const string ServiceType = "_soltetor._tcp";
    private const string Tag = "SoltetorDiscovery";

    /// <summary>Fires with the current best-known peers.</summary>
    public event Action<IReadOnlyList<NearbyAdvert>>? PeersChanged;

    /// <summary>
    /// Fires with every device we can currently see that's signed in as the same
    /// person (<see cref="NearbyAdvert.Id"/> == own id) - the user's other Soltetor
    /// devices. Always a (possibly empty) list, never null.
    /// </summary>
    public event Action<IReadOnlyList<NearbyAdvert>>? OwnDevicesChanged;

    public event Action<Status>? StatusChanged;

    /// <summary>
    /// Set by the host. Receives every accepted inbound TCP connection; with none set,
    /// the connection is closed right away.
    /// </summary>
    public Action<TcpClient>? IncomingConnection { get; set; }

    private sealed class Instance
    {
        public NearbyAdvert? Advert;
        public IPEndPoint? Address;
        public DateTime LastSeen = DateTime.UtcNow;
    }
    /// <summary>
    /// mDNS instance names are compared case-insensitively, so the dictionary keys are too.
    /// </summary>
    private readonly Dictionary<string, Instance> _instances = new(StringComparer.OrdinalIgnoreCase);

    private readonly SoltetorId _ownId;
    private readonly string? _ownDevice;
    private bool _browsing;
    private Timer? _requery;
    private ServiceProfile? _profile;
    private TcpListener? _listener;
    private readonly Beacon _beacon;
    // Serializes Publish and guards the last published lists.
    private readonly object _publishGate = new();
    private List<NearbyAdvert>? _lastOthers, _lastOwn;

    public LocalDiscovery(SoltetorId ownId, string? ownDevice, Func<DateTime>? clock = null)
    {
        _ownId = ownId;
        _ownDevice = ownDevice;
        _beacon = new Beacon(ownId, ownDevice, clock);
        // Beacon peer changes go through the same Publish path as mDNS changes, so both feed one
        // merged list.
        _beacon.Changed += Publish;
    }

    public void StartBrowsing()
    {
        lock (_gate)
        {
            if (_browsing) return;
            _browsing = true;
        }
        // Never hold _gate across _hub.* - the hub's ServiceChanged handler
        // takes _gate from the hub's own thread, so overlapping the two is a
        // lock-order inversion waiting to happen.
        try
        {
            _hub.ServiceChanged += OnServiceChanged;
            _hub.Start();
            _hub.Browse(ServiceType);
            _beacon.StartListening();
            // mDNS is repetitive by nature - re-query periodically so a device
            // that goes away without sending a goodbye eventually ages out.
            _requery = new Timer(_ => Requery(), null,
                TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15));
            StatusChanged?.Invoke(new Status.Searching());
        }
        catch (Exception e)
        {
            CoreLog.E(Tag, "Discovery failed", e);
            // Clearing the flag lets a later StartBrowsing or Rescan try again.
            lock (_gate) _browsing = false;
            StatusChanged?.Invoke(new Status.Failed($"Couldn't search this network ({e.Message})"));
        }
    }

    public void StopBrowsing()
    {
        // The guard is the _browsing flag itself, checked and cleared under
        // _gate: two teardowns could otherwise both pass it and both
        // publish "Idle". The actual calls stay outside the lock (same rule
        // as StartBrowsing).
        lock (_gate)
        {
            if (!_browsing) return;
            _browsing = false;
            _instances.Clear();
        }
        _hub.ServiceChanged -= OnServiceChanged;
        _requery?.Dispose(); _requery = null;
        _beacon.StopListening();
        // Cleared so that after a restart the first Publish notifies again instead of matching a
        // stale list.
        lock (_publishGate) { _lastOthers = null; _lastOwn = null; }
        PeersChanged?.Invoke([]);
        OwnDevicesChanged?.Invoke([]);
        StatusChanged?.Invoke(new Status.Idle());
    }

    /// <summary>Ask again for peers (the UI's refresh button).</summary>
    public void Rescan()
    {
        // Requery if already browsing, otherwise start browsing.
        bool browsing;
        // Only the flag is read under _gate. Requery and StartBrowsing then run outside it.
        lock (_gate) browsing = _browsing;
        if (browsing) Requery();
        else StartBrowsing();
        // And send our own beacon right now - a refresh shouldn't wait for
        // the next scheduled send to be discoverable.
        _beacon.SendNow();
    }

    /// <summary>
    /// Asks the network for the service again and ages out discovered peers that stopped
    /// re-announcing - mDNS has no goodbye-on-crash, so a peer that goes away silently would
    /// otherwise sit in the list forever as a ghost entry that fails to connect if tapped.
    /// </summary>
    private void Requery()
    {
        _hub.Browse(ServiceType);

        bool prunedAny;
        lock (_gate)
        {
            // Peers are dropped after 75 s without any event, which is five 15 s requery periods,
            // so a single missed response doesn't evict a live device.
            var stale = _instances.Where(p => DateTime.UtcNow - p.Value.LastSeen > TimeSpan.FromSeconds(75))
                .Select(p => p.Key).ToList();
            foreach (var key in stale) _instances.Remove(key);
            prunedAny = stale.Count > 0;
        }
        if (prunedAny) Publish();
    }

    private void OnServiceChanged(MdnsHub.Service service)
    {
        if (!service.Type.Equals(ServiceType, StringComparison.OrdinalIgnoreCase)) return;

        bool changed;
        lock (_gate)
        {
            // Checked under _gate, so an event that races StopBrowsing can't refill the instances
            // it just cleared.
            if (!_browsing) return;           // late event after teardown; nothing to touch

            // Remove returns false for an unknown name, so a goodbye for something never seen
            // doesn't publish.
            if (service.Gone) changed = _instances.Remove(service.Name);
            else
            {
                var advert = service.Txt is { } txt ? NearbyAdvert.FromTxt(txt) : null;
                if (advert is null)
                {
                    if (service.Txt is not null) CoreLog.I(Tag, $"Ignored invalid advert from {service.Name}");
                    return;
                }
                // Our own advert (e.g. the loopback copy when sharing), or one under our own
                // identity without a device id - never count our own device as a "peer".
                if (advert.Id == _ownId && (advert.Device is null || advert.Device == _ownDevice)) return;

                if (!_instances.TryGetValue(service.Name, out var inst)) _instances[service.Name] = inst = new Instance();
                var old = (inst.Advert, inst.Address);
                inst.Advert = advert;
                // Prefer an IPv4 address and fall back to whatever the service lists. With no
                // address, or port 0, the endpoint from an earlier event is kept.
                var addr = service.Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                        ?? service.Addresses.FirstOrDefault();
                if (addr is not null && service.Port > 0) inst.Address = new IPEndPoint(addr, service.Port);
                inst.LastSeen = DateTime.UtcNow;       // any event refreshes presence
                // A repeat announcement with the same advert and endpoint still refreshes LastSeen
                // above but doesn't trigger a publish.
                changed = old.Advert != advert || !Equals(old.Address, inst.Address);
                if (old.Advert is null) CoreLog.I(Tag, $"Found {advert.Id.Raw}");
            }
        }
        if (changed) Publish();
    }

    /// <summary>Endpoint to connect to this exact device identity's local service on.</summary>
    public IPEndPoint? Address(SoltetorId id)
    {
        // Lookups by our own id return null even if another of our devices is visible. Use
        // OwnDeviceAddress for those.
        if (id == _ownId) return null;   // our own identity is never a remote peer
        lock (_gate)
            if (_instances.Values.FirstOrDefault(i => i.Advert?.Id == id && i.Address != null) is { } inst) return inst.Address;
        // Not resolved over mDNS: fall back to the most recently heard beacon for that identity.
        return _beacon.Peers.Where(p => p.Advert.Id == id).OrderByDescending(p => p.LastSeen).FirstOrDefault()?.Endpoint;
    }

    /// <summary>
    /// Endpoint of one of the user's own other devices, by its <paramref name="device"/> id.
    /// </summary>
    public IPEndPoint? OwnDeviceAddress(string device)
    {
        lock (_gate)
            if (_instances.Values.FirstOrDefault(i => i.Advert?.Id == _ownId
                   && i.Advert.Device == device && i.Address != null) is { } inst) return inst.Address;
        // The beacon fallback takes the first match rather than the most recent one.
        if (_beacon.Peers.FirstOrDefault(p => p.Advert.Id == _ownId && p.Advert.Device == device) is { } b) return b.Endpoint;
        return null;
    }

    private void Publish()
    {
        // Whole body serialized, so two publishes can't interleave their
        // compare-and-notify steps.
        lock (_publishGate)
        {
            List<NearbyAdvert> mdnsAdverts;
            lock (_gate)
            {
                // Checked under both locks, so a publish racing StopBrowsing can't resend peers
                // after the empty lists went out.
                if (!_browsing) return;      // a late change after StopBrowsing - don't republish
                // Instances without a resolved endpoint are left out, since they couldn't be
                // connected to yet.
                mdnsAdverts = _instances.Values.Where(i => i.Advert is not null && i.Address is not null).Select(i => i.Advert!).ToList();
            }
            // Instances and beacon peers are one set; Merge folds them together.
            var (others, ownList) = Merge(mdnsAdverts, _beacon.Peers.Select(p => p.Advert), _ownId);
            // A null last list means nothing has been sent since start or stop, so the first
            // publish always notifies, even with an empty list.
            if (_lastOthers is null || !others.SequenceEqual(_lastOthers))
            {
                _lastOthers = others;
                PeersChanged?.Invoke(others);
            }
            if (_lastOwn is null || !ownList.SequenceEqual(_lastOwn))
            {
                _lastOwn = ownList;
                OwnDevicesChanged?.Invoke(ownList);
            }
        }
    }

    /// <summary>
    /// Static so the aggregation can be checked on its own, apart from the live handler.
    /// </summary>
    public static (List<NearbyAdvert> others, List<NearbyAdvert> own) Merge(
        IEnumerable<NearbyAdvert> mdns, IEnumerable<NearbyAdvert> beacon, SoltetorId ownId)
    {
        // Beacon first, mDNS second: where the two sets agree on a device,
        // the mDNS copy (the last one) wins.
        var mdnsList = mdns.ToList();
        var both = beacon.Concat(mdnsList).ToList();
        var others = both.Where(a => a.Id != ownId)
            .GroupBy(a => a.Id).Select(g => g.Last())   // last wins
            .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Id.Raw, StringComparer.Ordinal).ToList();
        // Own devices are grouped by Device instead, so each of the user's devices stays separate.
        // All adverts with a null Device fold into one entry.
        var own = both.Where(a => a.Id == ownId)
            .GroupBy(a => a.Device)
            .Select(g => g.Last()).OrderBy(a => a.Device, StringComparer.Ordinal).ToList();
        return (others, own);
    }

    // -- advertising ------------------------------------------------------

    /// <summary>
    /// Start accepting connections and announce them. Safe to call again to republish (the
    /// previous advert and listening socket are torn down first, a new socket each time).
    /// </summary>
    public void Advertise(NearbyAdvert advert)
    {
        StopAdvertising();

        // Port 0 asks the OS for a free port. The real port is read from LocalEndpoint once Start
        // has run.
        var listener = new TcpListener(IPAddress.IPv6Any, 0);   // dual-mode: v4 + v6 on all interfaces
        listener.Server.DualMode = true;
        listener.Start();
        _listener = listener;
        AcceptLoop(listener);
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;

        // A person can run several devices under one identity, so the mDNS
        // label adds the start of the device id when there is one; the
        // display name stays person-level (it comes from the advert itself).
        string name = advert.Device is null
            ? advert.Id.Raw
            : advert.Id.Raw + "-" + advert.Device[..Math.Min(8, advert.Device.Length)];
        // The cast to ushort is lossless because a bound TCP port is always within 0-65535.
        _profile = _hub.Advertise(name, ServiceType, (ushort)port, advert.Txt);

        _beacon.StartSending(advert, port);

        CoreLog.I(Tag, $"Advertising as {name} on port {port}");
    }

    public void StopAdvertising()
    {
        ServiceProfile? profile;
        // Take the profile under _gate but unadvertise outside it, following the rule of never
        // holding _gate across _hub calls.
        lock (_gate) { profile = _profile; _profile = null; }
        if (profile is not null) _hub.Unadvertise(profile);
        _beacon.StopSending();
        TcpListener? listener;
        lock (_gate) { listener = _listener; _listener = null; }   // grab-and-null under _gate, then stop outside it
        try { listener?.Stop(); } catch { }
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        // Ends when listener.Stop() makes the pending accept throw.
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { break; }
            // Read the property once, so a host clearing it mid-check can't cause a null call.
            var handler = IncomingConnection;
            // Without a host handler, the connection is closed at once instead of being left open.
            if (handler is null) tcp.Dispose();
            else handler(tcp);
        }
    }

    // -- lifecycle --------------------------------------------------------

    public void Dispose() { StopAdvertising(); StopBrowsing(); _beacon.Dispose(); }

    public abstract record Status
    {
        public sealed record Idle : Status;
        public sealed record Searching : Status;
        public sealed record Failed(string Message) : Status;
    }
}

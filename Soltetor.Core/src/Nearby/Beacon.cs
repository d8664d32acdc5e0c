/*
 * Discovers nearby peers on the local IPv4 network by broadcasting a small JSON advert over UDP
 * and listening for other devices doing the same. The sending side encodes the advert once and a
 * timer re-sends it to the limited broadcast address and to each interface's directed broadcast.
 * The listening side decodes each datagram, drops its own beacon and rate-limited repeats, and
 * keeps a peer table keyed by id and device, which a one-second timer prunes. The peer table,
 * per-address timestamps, sockets, timers and payload are all guarded by _gate. Changed fires on
 * thread-pool threads, outside the lock.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Nearby;

public sealed class Beacon : IDisposable
{
    /// <summary>
    /// The listener binds this port and every send targets it, so all instances on a network must
    /// share it.
    /// </summary>
    public const int Port = 47830;
    /// <summary>
    /// Encode returns null above this size and Decode rejects above it, so anything Encode produces
    /// passes Decode's size check.
    /// </summary>
    public const int MaxBytes = 1200;
    /// <summary>
    /// Only new keys are refused at this limit; peers already in the table keep refreshing.
    /// </summary>
    public const int MaxPeers = 200;

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The expiry timer checks every second. A peer last seen at 0 s is kept through lost beacons
    /// at 5 s and 10 s, but removed at 16 s if the 15 s beacon is also lost.
    /// </summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(16);
    /// <summary>
    /// Applies per source address. SendNow sends one copy per broadcast target, so copies arriving
    /// within a second of the first accepted one are dropped.
    /// </summary>
    public static readonly TimeSpan RateLimit = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Immutable; a refresh replaces the whole record.
    /// </summary>
    public sealed record Peer(NearbyAdvert Advert, IPEndPoint Endpoint, DateTime LastSeen);

    /// <summary>
    /// Raised after Receive or Expire returns true, outside the lock, from the listen task or the
    /// expiry timer.
    /// </summary>
    public event Action? Changed;

    private readonly SoltetorId _ownId;
    private readonly string    _ownDevice;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Keys take the form id + "/" + device, and a null device gives "id/".
    /// </summary>
    private readonly Dictionary<string, Peer>  _peers    = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last accepted datagram per IPv4 source. Expire prunes entries once they are
    /// older than RateLimit.
    /// </summary>
    private readonly Dictionary<IPAddress, DateTime> _lastFrom = new();

    // Listener.
    private UdpClient? _listener;
    private CancellationTokenSource? _listenCts;
    private Timer? _expiryTimer;
    private const string Tag = "SoltetorBeacon";

    // Sender.
    private UdpClient? _sender;
    private Timer? _sendTimer;
    /// <summary>
    /// Bytes that SendNow broadcasts. StartSending replaces it and StopSending sets it to null.
    /// </summary>
    private byte[]? _payload;

    public Beacon(SoltetorId ownId, string ownDevice, Func<DateTime>? clock = null)
    {
        _ownId = ownId;
        _ownDevice = ownDevice;
        // Every expiry and rate-limit comparison uses times from this clock, which defaults to UTC
        // now.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    // -----------------------------------------------------------------
    // Wire format
    // -----------------------------------------------------------------

    public static byte[]? Encode(IReadOnlyDictionary<string, string> txt, int port)
    {
        if (port is < 1 or > 65535) return null;
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            w.WriteStartObject();
            // The shape is {"soltetor":"beacon","b":1,"txt":{...},"p":port}, and Decode requires
            // every one of these members.
            w.WriteString("soltetor", "beacon");
            w.WriteNumber("b", 1);
            w.WriteStartObject("txt");
            foreach (var (key, value) in txt)
                w.WriteString(key, value);
            w.WriteEndObject();
            w.WriteNumber("p", port);
            w.WriteEndObject();
        }
        var buf = ms.ToArray();
        // Lossless or nothing: never cut a datagram down to fit in it.
        return buf.Length <= MaxBytes ? buf : null;
    }

    public static byte[]? Encode(NearbyAdvert advert, int port) => Encode(advert.Txt, port);

    public static (NearbyAdvert Advert, int Port)? Decode(ReadOnlySpan<byte> data)
    {
        // Oversized input is rejected before parsing, matching the limit Encode enforces.
        if (data.Length == 0 || data.Length > MaxBytes) return null;
        try
        {
            var reader = new Utf8JsonReader(data);
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            if (!root.TryGetProperty("soltetor", out var magic) ||
                magic.ValueKind != JsonValueKind.String ||
                magic.GetString() != "beacon")
                return null;

            // "b" must be the whole number 1, and WholeNumber also lets 1.0 through.
            if (!root.TryGetProperty("b", out var b) || WholeNumber(b) != 1) return null;

            if (!root.TryGetProperty("p", out var p)) return null;
            var port = WholeNumber(p);
            if (port is null || port.Value is < 1 or > 65535) return null;
            var intPort = (int)port.Value;

            // Everything else is TXT. The port lives outside it because it
            // is endpoint rather than subject.
            if (!root.TryGetProperty("txt", out var txtEl) ||
                txtEl.ValueKind != JsonValueKind.Object)
                return null;

            var txt = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in txtEl.EnumerateObject())
            {
                // A single non-string TXT value rejects the whole beacon rather than just that
                // entry. If a name repeats, the later value wins.
                if (prop.Value.ValueKind != JsonValueKind.String) return null;
                txt[prop.Name] = prop.Value.GetString()!;
            }

            // The advert's own validation has the last word, and a null result rejects the beacon.
            var advert = NearbyAdvert.FromTxt(txt);
            return advert is null ? null : (advert, intPort);
        }
        catch (Exception)
        {
            // Malformed JSON throws while parsing, so this catch ensures Decode returns null
            // instead of throwing.
            return null;
        }
    }

    private static long? WholeNumber(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Number) return null;
        // For example, 47830.0 fails TryGetInt64 but passes the double path as 47830. A value of
        // 1.5, or one beyond int.MaxValue, gives null.
        if (e.TryGetInt64(out var i)) return i;
        // Accept 47830.0 however an encoder may have spelled it.
        if (e.TryGetDouble(out var d) && d == Math.Floor(d) && Math.Abs(d) <= int.MaxValue)
            return (long)d;
        return null;
    }

    // -----------------------------------------------------------------
    // Peers
    // -----------------------------------------------------------------

    public IReadOnlyList<Peer> Peers
    {
        // Returns a snapshot copy, so callers can enumerate it without holding the lock.
        get { lock (_gate) return _peers.Values.ToList(); }
    }

    /// Validate, filter what we'd see ourselves, rate limit, remember.
    /// True if the caller should announce that the set changed.
    public bool Receive(IPAddress from, ReadOnlySpan<byte> data)
    {
        // Store IPv4-mapped senders as plain IPv4 addresses.
        if (from.IsIPv4MappedToIPv6) from = from.MapToIPv4();
        // Only IPv4 senders are kept, matching the IPv4-only listener.
        if (from.AddressFamily != AddressFamily.InterNetwork) return false;

        var decoded = Decode(data);
        if (decoded is null) return false;
        var (advert, port) = decoded.Value;

        // We hear our own beacon; drop it only when it is really us.
        if (advert.Id == _ownId && (advert.Device is null || advert.Device == _ownDevice))
            return false;

        var now = _clock();
        lock (_gate)
        {
            // A rejected datagram does not update the timestamp. For example, with one accepted at
            // 0.0 s, one at 0.4 s is dropped and one at 1.0 s is accepted.
            if (_lastFrom.TryGetValue(from, out var seen) && now - seen < RateLimit)
                return false;
            // The timestamp is recorded before the MaxPeers check, so a sender refused for a full
            // table is still rate limited.
            _lastFrom[from] = now;

            var key = advert.Id.Raw + "/" + advert.Device;
            var endpoint = new IPEndPoint(from, port);
            if (_peers.TryGetValue(key, out var prev))
            {
                _peers[key] = new Peer(advert, endpoint, now);
                // A steady state refresh is the normal case. Equal still
                // refreshes LastSeen, which Peers and Expire read.
                return !Equals(prev.Advert, advert) || !prev.Endpoint.Equals(endpoint);
            }

            // The table is full, so this new peer is ignored until expiry frees room.
            if (_peers.Count >= MaxPeers) return false;
            _peers[key] = new Peer(advert, endpoint, now);
            return true;
        }
    }

    /// Drop peers past Expiry. True if any were dropped.
    public bool Expire()
    {
        var now = _clock();
        lock (_gate)
        {
            // Uses >=, so a peer exactly Expiry old is removed.
            var gone = _peers.Where(p => now - p.Value.LastSeen >= Expiry).Select(p => p.Key).ToList();
            foreach (var k in gone) _peers.Remove(k);

            // Entries older than RateLimit can no longer cause Receive to reject, so dropping them
            // changes nothing but memory.
            var stale = _lastFrom.Where(p => now - p.Value >= RateLimit).Select(p => p.Key).ToList();
            foreach (var k in stale) _lastFrom.Remove(k);

            return gone.Count > 0;
        }
    }

    public void Clear()
    {
        // Also forgets the rate-limit history, so the next beacon from any address is accepted.
        lock (_gate) { _peers.Clear(); _lastFrom.Clear(); }
    }

    // -----------------------------------------------------------------
    // Listening
    // -----------------------------------------------------------------

    public void StartListening()
    {
        lock (_gate)
        {
            // Calling again while already listening does nothing.
            if (_listener != null) return;
            UdpClient udp;
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                // ReuseAddress but NOT ReusePort. On macOS SO_REUSEPORT
                // gives each socket its own random 4-tuple hash, so two
                // beacons to the same broadcast group are delivered to
                // exactly one of them.
                udp.ExclusiveAddressUse = false;
                udp.Client.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress, true);
                udp.EnableBroadcast = true;
                // Binds to all IPv4 interfaces, so both broadcast and unicast datagrams to Port
                // arrive.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                _listener = udp;
            }
            catch (Exception e)
            {
                // _listener stays null after a failure, so a later call tries again.
                CoreLog.W(Tag, $"Couldn't listen for beacons: {e.Message}");
                return;
            }

            _listenCts = new CancellationTokenSource();
            var token = _listenCts.Token;
            var listener = _listener;
            // The loop is given the socket and token directly, so nulling the fields in
            // StopListening does not affect a running loop. The loop ends on cancellation or
            // disposal.
            _ = Task.Run(() => ListenLoop(listener, token));

            // First fires after one second, then every second, raising Changed only when a peer
            // actually expired.
            _expiryTimer = new Timer(_ => { if (Expire()) Changed?.Invoke(); },
                null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    public void StopListening()
    {
        lock (_gate)
        {
            // Cancelling and then disposing wakes the pending ReceiveAsync, which the loop treats
            // as a signal to exit.
            _listenCts?.Cancel();
            _listenCts = null;
            try { _listener?.Dispose(); } catch { }
            _listener = null;
            _expiryTimer?.Dispose();
            _expiryTimer = null;
        }
        // Peers are cleared so that a restart begins from an empty table.
        Clear();
    }

    private async Task ListenLoop(UdpClient udp, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            UdpReceiveResult result = default;
            Exception? caught = null;
            try
            {
                result = await udp.ReceiveAsync(cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e) { caught = e; }
            if (caught is SocketException se)
            {
                // A socket error caused by shutdown ends the loop quietly.
                if (cancel.IsCancellationRequested) return;
                CoreLog.W(Tag, $"Beacon receive: {se.Message}");
                // Backs off briefly so a persistent error doesn't spin. CancellationToken.None
                // keeps the pause from throwing on cancel.
                await Task.Delay(200, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            try
            {
                // Exceptions from Receive or Changed handlers are logged here, so one bad datagram
                // or handler cannot end the loop.
                if (Receive(result.RemoteEndPoint.Address, result.Buffer))
                    Changed?.Invoke();
            }
            catch (Exception e)
            {
                CoreLog.W(Tag, $"Beacon handling failed: {e.Message}");
            }
        }
    }

    // -----------------------------------------------------------------
    // Sending
    // -----------------------------------------------------------------

    public void StartSending(NearbyAdvert advert, int tcpPort)
    {
        // Encoding happens before taking the lock. If the advert is too big, any payload already
        // being sent is left unchanged.
        var payload = Encode(advert, tcpPort);
        if (payload == null) { CoreLog.W(Tag, "Advert too big for a beacon"); return; }
        lock (_gate)
        {
            // The running timer picks up the new payload on its next tick without being restarted.
            _payload = payload;
            if (_sender == null)
            {
                try
                {
                    _sender = new UdpClient(AddressFamily.InterNetwork)
                    {
                        EnableBroadcast = true,
                    };
                }
                catch (Exception e)
                {
                    CoreLog.W(Tag, $"Couldn't open the beacon socket: {e.Message}");
                    // Clearing the payload keeps SendNow from sending anything after the socket
                    // failed to open.
                    _payload = null;
                    return;
                }
            }
            // A repeat call keeps the existing timer and its schedule.
            _sendTimer ??= new Timer(_ => SendNow(), null, Beacon.Interval, Beacon.Interval);
        }
        // Straight away, so the other device usually sees us within a
        // second rather than after a full interval.
        SendNow();
    }

    public void StopSending()
    {
        lock (_gate)
        {
            _sendTimer?.Dispose();
            _sendTimer = null;
            _payload = null;
            try { _sender?.Dispose(); } catch { }
            _sender = null;
        }
    }

    public void SendNow()
    {
        UdpClient? udp;
        byte[]? payload;
        // Sending happens outside the lock, so slow sends never block Receive or Peers.
        lock (_gate) { udp = _sender; payload = _payload; }
        if (udp == null || payload == null) return;

        // One datagram to the limited broadcast and one to each
        // interface's directed broadcast.
        foreach (var target in BroadcastAddresses())
        {
            try
            {
                udp.Send(payload, payload.Length, new IPEndPoint(target, Port));
            }
            catch (ObjectDisposedException)
            {
                // StopSending disposed the socket mid-loop, so the remaining targets are skipped.
                return;
            }
            catch (Exception e)
            {
                // A failure on one target is logged and the next target is still tried.
                CoreLog.W(Tag, $"Beacon to {target} failed: {e.Message}");
            }
        }
    }

    public static List<IPAddress> BroadcastAddresses()
    {
        var list = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    var target = DirectedBroadcast(ua.Address, ua.IPv4Mask);
                    // Addresses on the same subnet produce the same target, which is added only
                    // once.
                    if (target != null && !list.Contains(target)) list.Add(target);
                }
            }
        }
        catch (Exception e)
        {
            CoreLog.W(Tag, $"Couldn't list adapters: {e.Message}");
        }
        return list;
    }

    /// The directed broadcast for an address/mask, or null when the pair
    /// is unusable (IPv6, mask of zero, or a /31 which has no spare
    /// address).
    public static IPAddress? DirectedBroadcast(IPAddress address, IPAddress? mask)
    {
        if (mask == null) return null;
        if (address.AddressFamily != AddressFamily.InterNetwork ||
            mask.AddressFamily != AddressFamily.InterNetwork) return null;
        var a = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        if (m.All(b => b == 0)) return null;
        // Counts the host (zero) bits in the mask. Fewer than two means a /31 or /32, which has no
        // separate broadcast address.
        if (m.Sum(b => 8 - System.Numerics.BitOperations.PopCount(b)) < 2) return null;
        var broadcast = new byte[4];
        for (var i = 0; i < 4; i++) broadcast[i] = (byte)(a[i] | ~m[i]);
        return new IPAddress(broadcast);
    }

    public void Dispose()
    {
        // Stops sending first, then stops listening and clears the peer table.
        StopSending();
        StopListening();
    }
}

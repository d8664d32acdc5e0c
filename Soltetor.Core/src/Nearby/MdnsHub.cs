using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Makaretu.Dns;

namespace Soltetor.Core.Nearby;

/// <summary>
/// Multicast-DNS (RFC 6762 / 6763) browsing and advertising over Makaretu.Dns.Multicast.New. Keeps the
/// SRV, TXT and address records it hears and turns them into <see cref="Service"/> notifications.
/// </summary>
public sealed class MdnsHub
{
    /// <summary>
    /// One process-wide hub; every MdnsLink shares its socket, record maps and event.
    /// </summary>
    public static MdnsHub Shared { get; } = new();

    private readonly object _gate = new();
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    /// <summary>
    /// Keys are instance names trimmed of the trailing dot and lower-cased; host targets are stored
    /// the same way so they match keys of _hosts.
    /// </summary>
    private readonly Dictionary<string, (string Target, int Port)> _srv = new();
    private readonly Dictionary<string, Dictionary<string, string>> _txt = new();
    /// <summary>
    /// Host name to its current addresses; a zero-TTL address record removes one entry, and the set
    /// itself stays even when empty.
    /// </summary>
    private readonly Dictionary<string, HashSet<IPAddress>> _hosts = new();

    /// <summary>A service instance as last seen on the network.</summary>
    public sealed record Service(string Name, string Type, int Port, IReadOnlyList<IPAddress> Addresses,
                                 IReadOnlyDictionary<string, string>? Txt, bool Gone = false);

    /// <summary>A service instance appeared (or changed), or -- <see cref="Service.Gone"/> -- was withdrawn.</summary>
    public event Action<Service>? ServiceChanged;

    /// <summary>
    /// Creates the multicast service and its discovery on first use. Idempotent.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            // A second call after Start returns here, so the handlers are attached only once per
            // multicast service.
            if (_mdns != null) return;
            // IPv4 only: no membership in the IPv6 group ff02::fb.
            _mdns = new MulticastService { UseIpv6 = false };
            _sd = new ServiceDiscovery(_mdns);
            _mdns.AnswerReceived += (_, e) => Absorb(FromMessage(e.Message));
            // Packets Makaretu cannot parse go through MiniDns, so they still feed the same record
            // maps.
            _mdns.MalformedMessage += (_, bytes) => Absorb(MiniDns.Parse(bytes));
            _sd.ServiceInstanceShutdown += (_, e) => Gone(e.ServiceInstanceName.ToString());
            _mdns.Start();
        }
    }

    /// <summary>
    /// Clears the services but not the record maps; a later Start reports against what was already
    /// heard.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            // Discovery is disposed before the multicast service it wraps.
            _sd?.Dispose();
            _mdns?.Stop();
            _mdns?.Dispose();
            _sd = null;
            _mdns = null;
        }
    }

    public void Browse(string type)
    {
        Start();
        // Start can be undone by a concurrent Stop, hence the null check; query failures are
        // logged, not thrown.
        try { _sd?.QueryServiceInstances(type); }
        catch (Exception ex) { CoreLog.W("SoltetorMDNS", "Query failed: " + ex.Message); }
    }

    public ServiceProfile Advertise(string instance, string type, ushort port, IReadOnlyDictionary<string, string> txt)
    {
        Start();
        var addrs = ReachableAddresses();
        // The address list is captured now; addresses gained later are not in this profile.
        var profile = new ServiceProfile(instance, type, port, addrs);

        // The profile's TXT record is replaced by one that writes its strings as UTF-8, so non-ASCII
        // instance properties survive the round trip.
        var existing = profile.Resources.OfType<TXTRecord>().First();
        // Without the removal the profile would carry two TXT records, the default one and the
        // UTF-8 one.
        profile.Resources.Remove(existing);
        var utf8 = new Utf8TxtRecord { Name = existing.Name, Class = existing.Class, TTL = existing.TTL };
        foreach (var (k, v) in txt) utf8.Strings.Add(k + "=" + v);
        profile.Resources.Add(utf8);

        lock (_gate)
        {
            // Start has run above, so _sd is set unless Stop ran in between.
            _sd!.Advertise(profile);
            // Announce right away rather than waiting for the next query.
            Announce(profile);
        }
        return profile;
    }

    /// <summary>
    /// RFC 6762 §8.3 announce: the PTR plus the instance's own records as *unsolicited* answers, sent
    /// twice, one second apart.
    /// </summary>
    private void Announce(ServiceProfile profile)
    {
        // QR marks a response and AA an authoritative one, as RFC 6762 requires for announcements.
        var msg = new Message { QR = true, AA = true };
        msg.Answers.Add(new PTRRecord
        {
            Name = profile.QualifiedServiceName,
            DomainName = profile.FullyQualifiedName,
            TTL = TimeSpan.FromMinutes(75),
        });
        foreach (var r in profile.Resources) msg.Answers.Add(r);
        // Taken once so the background sends keep using this instance even if Stop nulls the
        // field.
        var target = _mdns;
        if (target == null) return;
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                try { target.SendAnswer(msg); } catch (Exception ex) { CoreLog.W("SoltetorMDNS", "Announce failed: " + ex.Message); }
                // The delay also follows the second send, so the task ends about two seconds after
                // it starts.
                await Task.Delay(1000);
            }
        });
    }

    /// <summary>
    /// Withdraws the profile from other browsers.
    /// </summary>
    public void Unadvertise(ServiceProfile profile)
    {
        lock (_gate)
        {
            // Withdrawal failures are swallowed, so disposing a registration never throws.
            try { _sd?.Unadvertise(profile); } catch { }
        }
    }

    private void Gone(string instance)
    {
        // Same key form as in Absorb, or the removal would miss stored entries.
        var id = instance.TrimEnd('.').ToLowerInvariant();
        string? type;
        lock (_gate)
        {
            _srv.Remove(id);
            _txt.Remove(id);
            // Host addresses are kept, as other instances on the same host may still use them.
            type = TypeOf(instance);
        }
        // Only service *instances* are reported: a name without a service type is not one.
        if (type != null) ServiceChanged?.Invoke(new Service(NameOf(instance), type, 0, Array.Empty<IPAddress>(), null, Gone: true));
    }

    // ----- normalisation: Makaretu's object graph in, plain model out -----

    private static List<MiniDns.Record> FromMessage(Message m)
    {
        // Only PTR, SRV, TXT and address records are kept; others are dropped.
        var recs = new List<MiniDns.Record>();
        // Answers, authority and additional all: an answer to a PTR question often carries the
        // SRV/TXT/A records in the additional section.
        foreach (var rr in m.Answers.Concat(m.AuthorityRecords).Concat(m.AdditionalRecords))
        {
            var name = rr.Name.ToString();
            switch (rr)
            {
                case PTRRecord p:
                    recs.Add(new MiniDns.Ptr(name, p.TTL, p.DomainName.ToString()));
                    break;
                case SRVRecord s:
                    recs.Add(new MiniDns.Srv(name, s.TTL, s.Target.ToString(), s.Port));
                    break;
                case TXTRecord t:
                    recs.Add(new MiniDns.Txt(name, t.TTL, t.Strings.ToList()));
                    break;
                case AddressRecord a:   // A and AAAA are both AddressRecord
                    recs.Add(new MiniDns.Address(name, a.TTL, a.Address));
                    break;
            }
        }
        return recs;
    }

    private static readonly string[] VirtualInterfaceNames =
    {
        "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "wsl", "docker",
        "vpn", "tap-", "tunnel", "loopback", "bluetooth",
    };

    private void Absorb(List<MiniDns.Record> records)
    {
        // Instance keys whose Service must be rebuilt and reported after this batch.
        var dirty = new HashSet<string>();
        var ask = new List<(string Name, DnsType Type)>();
        lock (_gate)
        {
            foreach (var rec in records)
            {
                // Trimmed and lower-cased so "Foo.local." and "foo.local" refer to one entry.
                var key = rec.Name.TrimEnd('.').ToLowerInvariant();
                switch (rec)
                {
                    case MiniDns.Ptr p:
                        var target = p.Target.TrimEnd('.').ToLowerInvariant();
                        // A zero TTL is a goodbye. Gone takes the lock, so it runs on the thread
                        // pool instead of inline here.
                        if (p.Ttl == TimeSpan.Zero)
                        {
                            var gone = p.Target;
                            ThreadPool.QueueUserWorkItem(_ => Gone(gone));
                            break;
                        }
                        // A PTR to a name without a service type adds queries but no report.
                        if (TypeOf(target) != null) dirty.Add(target);
                        // Chase names the service map does not already carry.
                        if (!_srv.ContainsKey(target)) ask.Add((p.Target, DnsType.SRV));
                        if (!_txt.ContainsKey(target)) ask.Add((p.Target, DnsType.TXT));
                        break;
                    case MiniDns.Srv s:
                        // A new SRV replaces the old one; an instance has only one target and
                        // port.
                        _srv[key] = (s.Target.TrimEnd('.').ToLowerInvariant(), s.Port);
                        dirty.Add(key);
                        break;
                    case MiniDns.Txt t:
                        var props = new Dictionary<string, string>();
                        foreach (var kv in t.Strings)
                        {
                            // First '=' only -- a token may itself contain '='.
                            var eq = kv.IndexOf('=');
                            // A token starting with '=' has no key and is dropped; a repeated key
                            // keeps its last value.
                            if (eq > 0) props[kv[..eq]] = kv[(eq + 1)..];
                            else if (kv.Length > 0) props[kv] = "";
                        }
                        // A new TXT replaces every earlier property of the instance.
                        _txt[key] = props;
                        dirty.Add(key);
                        break;
                    case MiniDns.Address a:
                        if (!_hosts.TryGetValue(key, out var addrs)) _hosts[key] = addrs = new HashSet<IPAddress>();
                        if (a.Ttl == TimeSpan.Zero) addrs.Remove(a.Ip); else addrs.Add(a.Ip);
                        // Refresh already-known services on this host.
                        foreach (var (inst, srv) in _srv)
                            if (srv.Target == key) dirty.Add(inst);
                        break;
                }
            }

            // Ask for the address of any host whose service is known but whose address is not.
            foreach (var inst in dirty)
            {
                if (!_srv.TryGetValue(inst, out var srv)) continue;
                // An empty set counts as unknown, so a host whose last address expired is asked
                // for again.
                if (!_hosts.TryGetValue(srv.Target, out var hs) || hs.Count == 0)
                    ask.Add((srv.Target, DnsType.A));
            }
        }

        // Queries go out after the lock is released; the same name and type are asked only once
        // per batch.
        foreach (var (name, type) in ask.Distinct())
        {
            try { _mdns?.SendQuery(new DomainName(name), DnsClass.IN, type); }
            catch { }
        }

        // Rebuild only the affected services, reporting each outside the lock.
        foreach (var inst in dirty)
        {
            Service service;
            lock (_gate)
            {
                // A TXT or PTR without an SRV yet produces no report; a later SRV triggers it.
                if (TypeOf(inst) is not { } type || !_srv.TryGetValue(inst, out var srv)) continue;
                _txt.TryGetValue(inst, out var txt);
                // Copied under the lock so listeners get a snapshot that later packets do not
                // change.
                var addresses = _hosts.TryGetValue(srv.Target, out var hs) ? hs.ToList() : new List<IPAddress>();
                service = new Service(NameOf(inst), type, srv.Port, addresses, txt, Gone: false);
            }
            // Raised outside the lock, so a handler may call back into the hub without deadlock.
            ServiceChanged?.Invoke(service);
        }
    }

    /// <summary>
    /// IPv4 addresses of the interfaces that are up, multicast-capable and not virtual, loopback, PPP or
    /// tunnel; falls back to every non-loopback IPv4 address Makaretu knows when none qualify.
    /// </summary>
    public static List<IPAddress> ReachableAddresses()
    {
        // Link-local 169.254.x.x addresses are skipped along with loopback ones.
        var addrs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast
                     && n.NetworkInterfaceType != NetworkInterfaceType.Ppp
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                     && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                     && !VirtualInterfaceNames.Any(v => (n.Description + " " + n.Name).Contains(v, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)
                     && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .ToList();
        if (addrs.Count > 0) return addrs;
        // The fallback is not filtered for virtual interfaces or link-local addresses.
        return MulticastService.GetIPAddresses()
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .ToList();
    }

    /// <summary>The "_service._tcp" / "_service._udp" part of an instance name, lower-cased, or null.</summary>
    private static string? TypeOf(string instance)
    {
        var labels = instance.TrimEnd('.').Split('.');
        // Index 0 is the instance label and is never taken as a service label; the loop needs a
        // following label. Example: "tv._foo._tcp.local" gives "_foo._tcp".
        for (var i = 1; i + 1 < labels.Length; i++)
        {
            if (!labels[i].StartsWith('_')) continue;
            var proto = labels[i + 1];
            if (proto == "_tcp" || proto == "_udp")
                return (labels[i] + "." + labels[i + 1]).ToLowerInvariant();
        }
        return null;
    }

    /// <summary>The instance label in front of the service type.</summary>
    private static string NameOf(string instance)
    {
        var name = instance.TrimEnd('.');
        var type = TypeOf(name);
        if (type == null) return name;
        // The type is found case-insensitively, but the name keeps its original case: "My
        // TV._foo._tcp.local" gives "My TV".
        var at = name.ToLowerInvariant().IndexOf("." + type, StringComparison.Ordinal);
        return at <= 0 ? name : name[..at];
    }
}

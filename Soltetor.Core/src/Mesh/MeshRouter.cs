/*
 * Floods mesh packets between named links: it announces this identity's agreement key and display
 * name, seals private messages to known peers, and relays each accepted packet onward while its
 * TTL lasts. Receive drops repeats, which it recognises by a key built from the sender and the
 * packet id, and drops packets that fail the freshness check. It then sorts each packet:
 * announcements update Peers, packets addressed here are opened and handed to OnMessage, and
 * packets meant for others are kept for a while. LinkUp replays those kept packets to a newly
 * joined link. The host wires up Transmit, Now and KnownKey, and Peers is swapped for a new
 * dictionary on each change.
 */
using System.Text;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Mesh;

public sealed class MeshRouter(Identity.Identity identity, string displayName)
{
    public const long SeenFor = 600000L;
    public const int MaxSeen = 8192;
    public const long MaxClockSkew = 900000L;
    public const long KeepFor = 600000L;
    public const int MaxKept = 200;
    public const int MaxNameBytes = 32;

    /// <summary>
    /// Maps a seen-key to the time it was recorded, for both outgoing and received packets.
    /// </summary>
    private readonly Dictionary<string, long> _seen = new Dictionary<string, long>();
    private readonly List<(MeshPacket Packet, long Deadline)> _kept = [];

    public string DisplayName { get; set; } = displayName;
    public IReadOnlyDictionary<SoltetorId, MeshPeer> Peers { get; private set; } = new Dictionary<SoltetorId, MeshPeer>();
    public HashSet<string> Links { get; } = [];
    public Action<byte[], string> Transmit { get; set; } = (_, _) => { };
    public Action<byte[], SoltetorId, byte[]> OnMessage { get; set; } = (_, _, _) => { };
    /// <summary>
    /// Only non-empty plaintexts whose first byte is 1, 2 or 3 reach OnMessage.
    /// </summary>
    public Func<byte[], bool> Accepts { get; set; } = (byte[] p) => p.Length != 0 && (p[0] == 1 || p[0] == 2 || p[0] == 3);
    public Action OnPeersChanged { get; set; } = () => { };
    public Func<long> Now { get; set; } = Soltetor.Core.Chat.Rules.NowMs;
    public Func<SoltetorId, byte[]?> KnownKey { get; set; } = (SoltetorId _) => null;

    public void LinkUp(string link)
    {
        Links.Add(link);
        Announce([link]);
        long now = Now();
        _kept.RemoveAll(k => k.Deadline < now);
        // Replays unexpired packets held for other peers, so a link that joins late still receives
        // them; ToList lets Transmit change _kept during the loop.
        foreach (var (packet, _) in _kept.ToList()) Transmit(packet.Encoded, link);
    }

    public void LinkDown(string link)
    {
        Links.Remove(link);
    }

    public void Announce(IEnumerable<string>? targets = null)
    {
        var packet = MeshPacket.Make(MeshPacket.Announce, identity, null,
            Enc.Concat(identity.AgreementPublicKey, Enc.Utf8(DisplayName)), null, Now(), MeshPacket.DefaultTtl);
        // Recording our own packet makes Receive drop it when a neighbour relays it back.
        _seen[SeenKey(packet)] = Now();
        foreach (string destination in (targets ?? Links).ToList()) Transmit(packet.Encoded, destination);
    }

    public bool IsReachable(SoltetorId id, long withinMs = 120000L)
    {
        return Peers.TryGetValue(id, out var peer) && Now() - peer.LastSeen < withinMs;
    }

    public bool Send(byte[] message, SoltetorId to)
    {
        if (!Peers.TryGetValue(to, out var peer)) return false;
        if (Links.Count == 0) return false;
        // The random id feeds both the seal and the seen-key.
        byte[] packetId = Crypto.RandomBytes(8);
        byte[] payload;
        try { payload = MeshCrypto.Seal(message, peer.AgreementKey, to, identity.PublicKey, packetId); }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        var packet = MeshPacket.Make(MeshPacket.Private, identity, to, payload, packetId, Now(), MeshPacket.DefaultTtl);
        _seen[SeenKey(packet)] = Now();
        foreach (string link in Links.ToList()) Transmit(packet.Encoded, link);
        return true;
    }

    public void Receive(byte[] data, string link)
    {
        long now = Now();
        // Entries older than SeenFor (10 minutes at millisecond time) are purged before each
        // check.
        foreach (string stale in _seen.Where(s => now - s.Value >= SeenFor).Select(s => s.Key).ToList()) _seen.Remove(stale);

        MeshPacket? packet = MeshPacket.Parse(data);
        if (packet == null) return;
        string key = SeenKey(packet);
        // Freshness is judged against local time shifted by the current clock offset.
        if (_seen.ContainsKey(key) || !ClockOffset.MeshFresh(packet.Ts, now + ClockOffset.Current)) return;
        // Caps the TTL at DefaultTtl, so no packet travels further than one sent locally.
        MeshPacket capped = packet.Ttl > MeshPacket.DefaultTtl ? packet.WithTtl(MeshPacket.DefaultTtl) : packet;
        // When the table is full, the oldest entry is evicted, found by a linear scan.
        if (_seen.Count >= MaxSeen) _seen.Remove(_seen.MinBy(s => s.Value).Key);
        _seen[key] = now;

        // Our own packets are not handled, but still fall through to relaying.
        if (!packet.Sender.AsSpan().SequenceEqual(identity.PublicKey))
        {
            if (packet.Type == MeshPacket.Announce) Heard(capped);
            else if (packet.To == identity.Id)
            {
                byte[]? plain = MeshCrypto.Open(packet.Payload, identity, packet.Sender, packet.Id);
                if (plain != null && Accepts(plain)) OnMessage(plain, packet.SenderId, packet.Sender);
            }
            else
            {
                _kept.RemoveAll(k => k.Deadline < now);
                // Holds at most MaxKept packets for KeepFor, and drops the earliest added first.
                _kept.Add((capped, now + KeepFor));
                while (_kept.Count > MaxKept) _kept.RemoveAt(0);
            }
        }

        // For example, TTL 3 is relayed as 2 on every link except the arrival link, and TTL 1
        // stops here.
        if (capped.Ttl <= 1) return;
        byte[] relayed = capped.WithTtl(capped.Ttl - 1).Encoded;
        foreach (string target in Links.Where(l => l != link).ToList()) Transmit(relayed, target);
    }

    private static string SeenKey(MeshPacket packet)
    {
        return Enc.Hex(Crypto.Sha256(packet.Sender, packet.Id));
    }

    private void Heard(MeshPacket packet)
    {
        // The payload is a 32-byte agreement key followed by the UTF-8 name, so anything shorter
        // is ignored.
        if (packet.Payload.Length < MaxNameBytes) return;
        SoltetorId id = packet.SenderId;
        byte[]? bound = KnownKey(id) ?? (Peers.TryGetValue(id, out var existing) ? existing.PublicKey : null);
        // Once an id is bound to a public key, through KnownKey or an earlier announcement,
        // announcements carrying another key are ignored.
        if (bound != null && !bound.AsSpan().SequenceEqual(packet.Sender)) return;
        string name = Encoding.UTF8.GetString(packet.Payload, MaxNameBytes, packet.Payload.Length - MaxNameBytes);
        Peers = new Dictionary<SoltetorId, MeshPeer>(Peers) { [id] = new MeshPeer(
            id, packet.Sender, packet.Payload[..MaxNameBytes], ValidatedName(name) ?? id.Display, Now(), Math.Max(MeshPacket.DefaultTtl - packet.Ttl + 1, 1)) };
        OnPeersChanged();
    }

    public void PrunePeers(long olderThanMs = 300000L)
    {
        long now = Now();
        var peers = Peers.Where(p => now - p.Value.LastSeen < olderThanMs)
            .ToDictionary(p => p.Key, p => p.Value);
        // Peers is replaced, and listeners notified, only when some peer was actually dropped.
        if (peers.Count != Peers.Count) { Peers = peers; OnPeersChanged(); }
    }

    private static string? ValidatedName(string input)
    {
        string trimmed = input.Trim();
        // A blank name, or one over 32 UTF-8 bytes after trimming, yields null, and the caller
        // then uses id.Display.
        return trimmed.Length > 0 && Encoding.UTF8.GetByteCount(trimmed) <= MaxNameBytes ? trimmed : null;
    }
}

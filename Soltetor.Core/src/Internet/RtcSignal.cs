using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Internet;

/// <summary>The signalling messages the two sides exchange to set up and end a WebRTC connection.</summary>
public abstract record RtcSignal(string Rtc)
{
    /// <summary>
    /// Start a connection. <c>Ts</c> is the time the offer was made and must be a valid
    /// message timestamp. The SDP is packed on the wire.
    /// </summary>
    public sealed record Offer(string Rtc, long Ts, string Sdp) : RtcSignal(Rtc);

    /// <summary>The reply to an offer.</summary>
    public sealed record Answer(string Rtc, string Sdp) : RtcSignal(Rtc);

    /// <summary>One ICE candidate the other side can try.</summary>
    public sealed record Ice(string Rtc, string Candidate, string? Mid, int? Index) : RtcSignal(Rtc);

    /// <summary>Either side ends the connection, with one of <see cref="EndReasons"/>.</summary>
    public sealed record End(string Rtc, string Why) : RtcSignal(Rtc);

    public const string Done = "done";
    public const string Failed = "failed";
    public const string Busy = "busy";

    /// <summary>Why a connection ended, as the words put on the wire.</summary>
    public static readonly IReadOnlySet<string> EndReasons = new HashSet<string> { Done, Failed, Busy };

    /// <summary>A fresh connection id.</summary>
    public static string NewId() => CallSignal.NewCallId();

    public static bool IsValidId(string id) => CallSignal.IsValidCallId(id);

    /// <summary>Put one signal in a frame.</summary>
    /// <exception cref="ArgumentException">The signal is not one this type knows.</exception>
    public static byte[] Encode(RtcSignal signal) => signal switch
    {
        Offer o => new JsonOut().Str("rtc", o.Rtc).Num("ts", o.Ts).Str("sdp", CallSignal.Pack(o.Sdp)).Bytes(120),
        Answer a => new JsonOut().Str("rtc", a.Rtc).Str("sdp", CallSignal.Pack(a.Sdp)).Bytes(121),
        Ice i => new JsonOut().Str("rtc", i.Rtc).Str("c", i.Candidate).Str("m", i.Mid).Num("i", i.Index).Bytes(122),
        End e => new JsonOut().Str("rtc", e.Rtc).Str("why", e.Why).Bytes(123),
        _ => throw new ArgumentException("Unknown RTC signal")
    };

    /// <exception cref="System.IO.IOException">The parts are missing or out of range.</exception>
    public static RtcSignal Decode(int type, string body)
    {
        // The type is only looked at after parsing, so a body that is not valid JSON fails here
        // whatever its type.
        var o = JsonIn.Parse(body);
        RtcSignal signal = type switch
        {
            120 => Fresh(o.Str("rtc"), o.Long("ts"), o.Str("sdp")),
            121 => new Answer(o.Str("rtc"), CallSignal.Unpack(o.Str("sdp"))),
            122 => Checked(new Ice(o.Str("rtc"), o.Str("c"), o.OptStr("m"), o.OptInt("i"))),
            123 => Reason(new End(o.Str("rtc"), o.Str("why"))),
            _ => throw new IOException("Not an RTC message")
        };
        // Checked after the switch so every message type, not just one, is rejected when its id is
        // malformed.
        if (!IsValidId(signal.Rtc)) throw new IOException("Invalid RTC id");
        return signal;

        // An offer with an invalid timestamp is refused before its SDP is unpacked.
        static Offer Fresh(string rtc, long ts, string sdp)
            => SessionMessage.IsValidTimestamp(ts) ? new Offer(rtc, ts, CallSignal.Unpack(sdp)) : throw new IOException("Invalid RTC offer");

        static Ice Checked(Ice ice)
        {
            // Mid is measured as empty when absent, and a missing Index counts as 0, so an absent
            // Index always passes. Candidate is capped at 1024 UTF-8 bytes, Mid at 64, and Index
            // must be in 0..63.
            if (Encoding.UTF8.GetByteCount(ice.Candidate) > CallSignal.MaxCandidateBytes
                || Encoding.UTF8.GetByteCount(ice.Mid ?? "") > 64
                || ice.Index.GetValueOrDefault() is not (>= 0 and < 64))
                throw new IOException("Invalid RTC candidate");
            return ice;
        }

        // Only the reasons in EndReasons are accepted, so an unknown word on the wire ends
        // decoding with an error rather than reaching the caller.
        static End Reason(End end) => EndReasons.Contains(end.Why) ? end : throw new IOException("Invalid RTC end");
    }
}

/// <summary>Timing and setup rules for an internet connection between two devices.</summary>
public static class InternetSession
{
    /// <summary>How long an offer is open, counted on both sides the same way.</summary>
    public const long OfferLifetime = 60_000L;

    /// <summary>How long until a peer that did not connect can be tried again.</summary>
    public const long RetryAfterMs = 60_000L;

    /// <summary>The data channel's label.</summary>
    public const string ChannelLabel = "soltetor";

    /// <summary>How long the two sides have to find each other before they give up.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(25);

    /// <summary>How long a connection may sit with nothing on the channel.</summary>
    public static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(120);

    /// <summary>The public STUN server used when none are configured.</summary>
    public static readonly IReadOnlyList<IceServer> FallbackServers = [new(["stun:stun.cloudflare.com:3478"])];

    /// <summary>Whether an offer is still within its lifetime. <c>ts</c> is that offer&apos;s own timestamp.</summary>
    public static bool IsFresh(long ts, long? now = null)
        => ClockOffset.CallOfferFresh(ts, now ?? ClockOffset.NowMs());

    /// <summary>When two offers cross, the one with the higher id wins.</summary>
    public static bool TheirOfferWins(string theirs, string mine) => string.CompareOrdinal(theirs, mine) > 0;

    /// <summary>
    /// Which peers have a connection attempt running, and which have just failed, so a
    /// failing peer is not tried again before <see cref="RetryAfterMs"/> has passed.
    /// </summary>
    public sealed class Attempts
    {
        /// <summary>
        /// A peer may start only when nothing is running for it and at least RetryAfterMs has
        /// passed since its last failure. A peer that never failed counts as failed at
        /// long.MinValue / 2, so the subtraction cannot overflow and the check always passes.
        /// </summary>
        public bool CanStart(SoltetorId peer, long? now = null)
            => !_running.Contains(peer)
               && (now ?? Chat.Rules.NowMs()) - _failedAt.GetValueOrDefault(peer, long.MinValue / 2) >= RetryAfterMs;

        public bool IsRunning(SoltetorId peer) => _running.Contains(peer);

        /// <summary>A peer that failed a while ago may be back, so it is not held against forever.</summary>
        public bool FailedRecently(SoltetorId peer, long? now = null)
            => _failedAt.TryGetValue(peer, out var at) && (now ?? Chat.Rules.NowMs()) - at < RetryAfterMs;

        public void Started(SoltetorId peer) => _running.Add(peer);

        public void Ended(SoltetorId peer) => _running.Remove(peer);

        /// <summary>
        /// Failing also stops the attempt, so CanStart then waits RetryAfterMs from now; for
        /// example a failure at 10,000 allows a new start from 70,000.
        /// </summary>
        public void Failed(SoltetorId peer, long? now = null)
        {
            _running.Remove(peer);
            _failedAt[peer] = now ?? Chat.Rules.NowMs();
        }

        /// <summary>
        /// With a peer, only that peer's failure is forgotten; with none, every failure is. Running
        /// attempts are left as they are.
        /// </summary>
        public void ForgetFailures(SoltetorId? peer = null)
        {
            if (peer is { } id) _failedAt.Remove(id); else _failedAt.Clear();
        }

        private readonly HashSet<SoltetorId> _running = [];
        private readonly Dictionary<SoltetorId, long> _failedAt = [];
    }
}

/// <summary>An ICE server, in the shape a peer connection takes it.</summary>
public sealed record IceServer(IReadOnlyList<string> Urls, string? Username = null, string? Credential = null)
{
    /// <summary>
    /// Urls is compared element by element in order, so two servers built from separate lists with
    /// the same URLs are equal.
    /// </summary>
    public bool Equals(IceServer? other)
        => other is not null && Urls.SequenceEqual(other.Urls) && Username == other.Username && Credential == other.Credential;

    /// <summary>
    /// Only the number of URLs goes into the hash, not the URLs themselves; equal servers have
    /// equal URL lists, so they still hash alike, as Equals requires.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Urls.Count, Username, Credential);
}

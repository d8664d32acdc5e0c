using Soltetor.Core.Identity;
using Soltetor.Core.Session;

namespace Soltetor.Core.Calls;

public sealed class CallQueue
{
    readonly List<Queued> _queued = new();
    public int Count => _queued.Count;

    /// <summary>
    /// Keeps a signal only while 0 &lt;= age &lt; LifeMs; one stamped after now is left out, and
    /// one exactly 60000 ms old is gone.
    /// </summary>
    public static List<Queued> Live(IEnumerable<Queued> queued, long now) =>
        queued.Where(q => now - q.Ts >= 0 && now - q.Ts < LifeMs).ToList();
    public const long LifeMs = 60_000;
    public const int Max = 200;

    public void Add(SoltetorId peer, CallSignal signal, long now)
    {
        // Drops signals older than LifeMs or stamped after now before adding, so stale entries
        // never count toward Max.
        var live = Live(_queued, now);
        live.Add(new Queued(peer, now, signal));
        _queued.Clear();
        // Keeps only the newest Max signals; with 201 live, the oldest one is dropped.
        _queued.AddRange(live.TakeLast(Max));
    }

    public List<Queued> Take(long now)
    {
        // Empties the queue even when nothing is live, so each signal is handed out at most once.
        var live = Live(_queued, now);
        _queued.Clear();
        return live;
    }

    public sealed record Queued(SoltetorId Peer, long Ts, CallSignal Signal);
}

/// <summary>Pure call rules.</summary>
public static class CallRules
{
    public const int RingTimeMs = 45000;
    public const int EndedShownMs = 1500;
    public const int ReconnectWaitMs = 12000;
    public const string Stun = "stun:stun.cloudflare.com:3478";
    public const string MediaStream = "soltetor";
    public const string ScreenStream = "soltetor-screen";
    public const string ScreenTrack = "screen0";

    public const string ConnectionLost = "Connection lost";

    public static string KindText(Chat.CallNotice.Kind kind, bool hidden = false, bool missed = false)
        => hidden ? (missed ? "Missed call" : "Incoming call") : Chat.CallNotice.Body(kind, missed);

    public static string Short(Chat.CallNotice.Kind kind) => kind switch
    {
        Chat.CallNotice.Kind.Video => "Video",
        Chat.CallNotice.Kind.Screen => "Screen",
        _ => "Voice",
    };

    /// <summary>An offer ringing older than a minute has lost the moment.</summary>
    public static bool IsFresh(long offerTs, long now) => Math.Abs(now - offerTs) < 60_000;

    /// <summary>Both ends can offer at once. The larger id keeps its offer. Ordinal, so the two ends agree without clocks.</summary>
    public static bool TheirsWins(string theirs, string mine) => string.CompareOrdinal(theirs, mine) > 0;

    /// <summary>A peer that sends video can send a screen as a camera. The stream and track name are the difference.</summary>
    public static bool IsScreen(string streamId, string trackId) => streamId == ScreenStream || trackId == ScreenTrack;

    public static string EndMessage(string why, string name = "Their") => why switch
    {
        "declined" => "Declined",
        "busy" => "Busy on another call",
        "missed" => "No answer",
        "failed" => "Call failed",
        "unsupported" => CallSignal.CannotTakeCalls(name),
        _ => "Call ended",
    };

    /// <summary>0:07, 3:25, 1:03:09.</summary>
    public static string Elapsed(long ms)
    {
        // Negative input shows as 0:00; integer division drops the partial second, so 7999 ms is
        // 0:07.
        var s = Math.Max(0, ms / 1000);
        // Minutes wrap at 60 only when hours show: 3789000 ms is 3789 s, giving 1:03:09.
        var (m, sec) = (s / 60 % 60, s % 60);
        var h = s / 3600;
        return h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
    }
}

namespace Soltetor.Core.Chat;

/// <summary>
/// What a manual call announcement does when an offer is found, and the two missed-call timers.
/// </summary>
/// <remarks>
/// Every timestamp decides on its own: a fresh offer with no Hangup behind it rings, and once it is
/// no longer fresh the missed call is raised, each only once.
/// </remarks>
public static class CallNotice
{
    /// <summary>How long an Offer counts as a ring someone is still waiting on.</summary>
    public const long LifetimeMs = 60_000;

    /// <summary>Its category and its two buttons.</summary>
    public const string Category = "CALL";
    /// <summary>
    /// Button titles for the call category.
    /// </summary>
    public const string Accept = "Accept";
    public const string Decline = "Decline";

    /// <summary>There is no frame that says a peer declined, so this is what a caller is shown.</summary>
    public const string CallEnded = "The call ended";

    /// <summary>Hidden-mode words, used when the toast withholds the peer's name.</summary>
    public const string HiddenTitle = "Soltetor";
    public const string HiddenRing = "Incoming call";
    public const string HiddenMissed = "Missed call";

    /// <summary>
    /// The word a diagnostics view shows for a decision.
    /// </summary>
    public static string Word(Decision decision) => decision switch
    {
        Decision.Ring => "ring",
        Decision.Missed => "missed",
        _ => "none",
    };

    /// <summary>True when an Offer this old is still somebody's open ring.</summary>
    public static bool IsFresh(long offerTs, long now) => now - offerTs < LifetimeMs;

    /// <summary>The wait left on an open ring, which the tick uses as the delay on a running timer.</summary>
    public static long Remaining(long offerTs, long now) => System.Math.Max(0, LifetimeMs - (now - offerTs));

    /// <summary>What the tick does for one offer, given how long it has aged and what was already shown.</summary>
    /// <param name="offerTs">When the offer was sent.</param>
    /// <param name="now">The current time, whichever clock the caller measures with.</param>
    /// <param name="hangupSeen">A call has already reached the end for another reason, so its ring is not due.</param>
    /// <param name="alreadyShown">This device already brought the toast for this offer.</param>
    /// <param name="missedShown">A missed call was already announced for this id this run.</param>
    /// <returns>What to do, as words for the caller that holds the timer and the catalog.</returns>
    public static Decision Decide(long offerTs, long now, bool hangupSeen, bool alreadyShown, bool missedShown)
    {
        // Freshness is strict: an offer exactly 60000 ms old is no longer a ring and goes to the
        // missed branch. A seen Hangup skips the ring straight to missed.
        if (IsFresh(offerTs, now) && !hangupSeen)
        {
            // A ring already shown stays None while fresh, so each tick does not re-raise it.
            return alreadyShown ? Decision.None : Decision.Ring;
        }
        // Once the missed call is shown, every later tick returns None.
        return missedShown ? Decision.None : Decision.Missed;
    }

    /// <summary>The two toast ids, held apart because a missed call must never reuse the ring's.</summary>
    public static string RingId(string callId) => "call " + callId;
    /// <summary>
    /// The prefixes keep the missed toast from replacing or being cleared with the ring toast of
    /// the same call.
    /// </summary>
    public static string MissedId(string callId) => "missed " + callId;

    /// <summary>What an Offer is called, from the two flags on it.</summary>
    public static Kind KindOf(bool video, bool screen) => screen ? Kind.Screen : video ? Kind.Video : Kind.Voice;

    /// <summary>The one-line description used in the toast and the missed line.</summary>
    public static string Body(Kind kind, bool missed) => kind switch
    {
        Kind.Video => missed ? "Missed video call" : "Video call",
        Kind.Screen => missed ? "Missed screen share" : "Screen share",
        _ => missed ? "Missed voice call" : "Voice call",
    };

    /// <summary>The toast's two lines, or the fixed ones when hidden mode withholds who is calling.</summary>
    public static (string Title, string Body) Texts(string? name, Kind kind, bool missed, bool hidden) => hidden
        ? (HiddenTitle, missed ? HiddenMissed : HiddenRing)
        : (name!, Body(kind, missed));

    /// <summary>What the announcement tick should do about one offer.</summary>
    public enum Decision
    {
        /// <summary>
        /// Declared first, so a default Decision reads as no action.
        /// </summary>
        None,
        Ring,
        Missed,
    }

    /// <summary>What an Offer is called, for the toast and the missed line.</summary>
    public enum Kind
    {
        /// <summary>
        /// Voice is the fallback when neither flag is set; screen wins over video when both are.
        /// </summary>
        Voice,
        Video,
        Screen,
    }
}

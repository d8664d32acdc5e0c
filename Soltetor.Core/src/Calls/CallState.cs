using Soltetor.Core.Chat;
using Soltetor.Core.Identity;

namespace Soltetor.Core.Calls;

/// <summary>
/// What the call overlay is showing - one per call in flight. ConnectedAt is the instant
/// media actually came up - the on-call timer counts from THAT, so connecting time is not
/// on the clock. Message is the plain-words reason a call ended, when it wasn't a normal hang-up.
/// </summary>
public sealed record CallState(
    CallPhase Phase, string? CallId, SoltetorId? Peer, string PeerName,
    bool IsVideo, bool IsScreenShareCall, bool AwaitsTheirScreen,
    long? ConnectedAt, bool IsMuted, bool IsCameraOn, bool Reconnecting, string? Message)
{
    /// <summary>What kind of call this is: audio, video or screen share.</summary>
    public CallNotice.Kind Kind => CallNotice.KindOf(IsVideo, IsScreenShareCall);

    /// <summary>True while there is actually a call on the clock (ringing counts - the button should say End).</summary>
    public bool IsInCall => Phase != CallPhase.Idle;

    /// <summary>The status line shown under the peer's name.</summary>
    public string Status(long now) => Phase switch
    {
        CallPhase.Outgoing => "Ringing…",
        CallPhase.Incoming => CallRules.KindText(Kind, false, false),
        CallPhase.Connecting => "Connecting…",
        // "Reconnecting…" wins over "Waiting for their screen…".
        CallPhase.Active when Reconnecting => "Reconnecting…",
        CallPhase.Active when AwaitsTheirScreen => "Waiting for their screen…",
        CallPhase.Active => CallRules.Elapsed(now - (ConnectedAt ?? now)),
        CallPhase.Ended => Message ?? "Call ended",
        _ => "",
    };

    /// <summary>
    /// The one shared "no call" state: phase Idle so IsInCall is false, no id, peer or connect
    /// time, and every media flag off. Status for it falls to the default arm and yields an empty
    /// string, since Idle has no arm of its own.
    /// </summary>
    public static readonly CallState Idle = new(CallPhase.Idle, null, null, "", false, false, false, null, false, false, false, null);
}

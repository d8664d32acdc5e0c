namespace Soltetor.Core.Chat;

/// <summary>
/// The live-delivery ACK watchdog's decisions: mesh heard someone ⇒ mesh probe; server
/// connected ⇒ far client.
/// </summary>
public static class AckWatchdog
{
    /// <summary>
    /// Minimum wait after sending before any resend is due; the check is strict, so at exactly 3000
    /// ms a resend is already due.
    /// </summary>
    public const long AckTimeoutMs = 3_000;

    /// <summary>
    /// Inclusive bound: a peer last heard exactly 120 s ago still counts as reachable.
    /// </summary>
    public const long MeshHeardWithinMs = 120_000;

    public readonly record struct Paths(bool Mesh, bool Far)
    {
        public bool Any => Mesh || Far;
        public static readonly Paths None = new(false, false);
    }

    /// <summary>Which recovery paths a message still needs at a watchdog tick after a
    /// send: nothing when an ACK already exists or the window has not passed; mesh while
    /// someone is heard, far client while the server is connected — independent, because
    /// either one alone can be the dead one.</summary>
    public static Paths Due(long sentAt, long now, bool acked, bool reachableOverMesh, bool serverConnected)
    {
        // A clock that moved backwards gives a negative difference, which is treated as inside the
        // window.
        if (acked || now - sentAt < AckTimeoutMs) return Paths.None;
        // Both paths can be due at once, and neither suppresses the other.
        return new Paths(reachableOverMesh, serverConnected);
    }

    /// <summary>A peer counts as reachable over the mesh when one of its packets was heard
    /// within the 120-second observation window.</summary>
    public static bool ReachableOverMesh(long? lastHeardMs, long now)
    {
        return lastHeardMs.HasValue && now - lastHeardMs.Value <= MeshHeardWithinMs;
    }
}

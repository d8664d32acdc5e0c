using System.Net;

namespace Soltetor.Core.Chat;

/// <summary>
/// Per-interface session-loss detection: a session whose path is no longer satisfied, or
/// whose interface has disappeared, is closed.
/// </summary>
public static class SessionLoss
{
    /// <summary>
    /// Timing budget for closing a lost session; not used by the decisions in this class.
    /// </summary>
    public const int CloseWithinMs = 1000;

    /// <summary>
    /// Whether a session closes: always when its path is unsatisfied; with a known interface,
    /// when that interface is gone; without one, when any interface present before is gone.
    /// </summary>
    public static bool Closes(string? iface, bool satisfied,
        IReadOnlyCollection<string> before,
        IReadOnlyCollection<string> after)
    {
        // An unsatisfied path closes the session before any interface check.
        if (!satisfied) return true;
        // Without a known interface, losing any earlier interface closes the session, even an
        // unrelated one.
        return iface != null
            ? !after.Contains(iface)
            : before.Any(i => !after.Contains(i));
    }

    /// <summary>The same decision keyed by local address.</summary>
    public static bool Closes(IPAddress? localAddress, bool satisfied,
        IReadOnlyCollection<IPAddress> before,
        IReadOnlyCollection<IPAddress> after)
        => Closes(localAddress?.ToString(), satisfied,
            before.Select(a => a.ToString()).ToList(),
            after.Select(a => a.ToString()).ToList());
}

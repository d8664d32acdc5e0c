using System;

namespace Soltetor.Core.Internet;

/// <summary>
/// When to ask the worker again (<c>docs/INBOX.md</c>). Each decision is a function of
/// when it was last asked, when anything was last heard, and how a connection ended:
/// a doubling backoff with jitter, a wait of its own after a refusal the worker gives a
/// reason for, a debounce on reconnects, and a deadline on an unanswered ping.
/// </summary>
public static class InboxReconnect
{
    public const int CloseNoHello = 4001;
    public const int CloseTooManySockets = 4002;
    /// <summary>
    /// A refusal waits at least 30 seconds even when the backoff is shorter.
    /// </summary>
    public const double ServerCloseWaitSeconds = 30;
    public const int PongDeadlineMs = 10_000;
    public const int DebounceMs = 2000;
    /// <summary>
    /// A connection must last 30 seconds before the backoff returns to its first value.
    /// </summary>
    public const int BackoffResetAfterMs = 30_000;
    public const double FirstRetrySeconds = 1.0;
    public const double MaxRetrySeconds = 60.0;

    /// <summary>
    /// The worker went away and told us why: the second of two connections on one inbox, or
    /// a hello that never came (<c>docs/INBOX.md</c>, "How it moves"). Every other code, and
    /// a close there was no code on, is not a refusal.
    /// </summary>
    public static bool IsServerRefusal(int? closeCode) =>
        closeCode is CloseNoHello or CloseTooManySockets;

    /// <summary>
    /// How long until the worker is asked again: the doubling, or the server's close wait
    /// when what came back is a refusal that says why, whichever is longer. The caller draws
    /// the jitter, as it does for <see cref="Delay"/>.
    /// </summary>
    public static double DelayAfter(double retrySeconds, double jitter, int? closeCode) =>
        Math.Max(Delay(retrySeconds, jitter), IsServerRefusal(closeCode) ? ServerCloseWaitSeconds : 0);

    /// <summary>
    /// Whether a connection is worth starting at a moment. It is not worth one while a turn
    /// has already been asked for inside the last two seconds, and not while one is open: the
    /// host reports connectivity the way radios do, up and down again as the link settles.
    /// </summary>
    public static bool ShouldReconnect(bool connected, long? lastAskedTick, long nowTick) =>
        !connected && (lastAskedTick is not long asked || nowTick - asked >= DebounceMs);

    /// <summary>
    /// Whether the ping a connection has been waiting on has gone unanswered past its
    /// deadline. <paramref name="lastHeardTick"/> is when anything at all last arrived from
    /// the worker: a later arrival answers it, whatever was in it.
    /// </summary>
    public static bool PongOverdue(long pingTick, long lastHeardTick, long nowTick) =>
        lastHeardTick < pingTick && nowTick - pingTick >= PongDeadlineMs;

    /// <summary>
    /// The next backoff: doubled, capped at a minute. The caller draws the jitter
    /// separately; the backoff itself is deterministic, so the two can be tested apart.
    /// </summary>
    public static double NextRetry(double retrySeconds) => Math.Min(retrySeconds * 2, MaxRetrySeconds);

    /// <summary>
    /// How long to wait before asking again, from a backoff and a jitter in [0,1]: half the
    /// backoff plus up to the whole of it again, so retries from two phones waiting on the
    /// same worker do not ask together.
    /// </summary>
    public static double Delay(double retrySeconds, double jitter) =>
        retrySeconds * (0.5 + Math.Clamp(jitter, 0.0, 1.0));

    /// <summary>
    /// Whether a connection has lasted long enough to reset the backoff: resetting after a
    /// short one would hammer a worker that is letting sockets go quickly.
    /// </summary>
    public static bool ResetsBackoff(long connectedTick, long nowTick) =>
        nowTick - connectedTick >= BackoffResetAfterMs;
}

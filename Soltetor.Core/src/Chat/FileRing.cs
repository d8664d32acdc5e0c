namespace Soltetor.Core.Chat;

/// <summary>
/// The rules for what an incoming file message does on screen.
/// </summary>
public static class FileRing
{
    /// <summary>How long a message stays a prompt before it is only a file.</summary>
    public const long LifetimeMs = 600_000;

    public const string Why = "file";

    public const string NotificationBody = "Sent you a file";

    /// <summary>
    /// For example, "file alice 1700" for sender alice at timestamp 1700.
    /// </summary>
    public static string ShownId(string from, long ts) => $"{Why} {from} {ts}";

    public enum Drop { NotAContact, Stale, AlreadyShown, FileAlreadyHere, OfferPending }

    public static string Word(Drop drop) => drop switch
    {
        Drop.NotAContact => "not a contact",
        Drop.Stale => "stale",
        Drop.AlreadyShown => "already shown",
        Drop.FileAlreadyHere => "file already here",
        _ => "offer pending",
    };

    public static string LogLine(string from, Drop drop) => $"file ring from {from} dropped ({Word(drop)})";

    // Predicates

    public static bool IsFresh(long ringTs, long now) => now - ringTs < FileRing.LifetimeMs;

    /// <summary>The reason a file message is not shown as a prompt, or null when it is to be shown.</summary>
    public static Drop? Dropped(long ringTs, long now, bool isContact, bool alreadyShown, long? newestFileTs,
        bool offerPending, bool blocked = false)
    {
        // The checks run in order, so the first reason that applies is the one reported.
        if (!isContact || blocked) return Drop.NotAContact;
        if (!IsFresh(ringTs, now)) return Drop.Stale;
        if (alreadyShown) return Drop.AlreadyShown;
        // A file from this sender at or after the prompt's time means the prompt is already met.
        if (newestFileTs is { } ts && ts >= ringTs) return Drop.FileAlreadyHere;
        if (offerPending) return Drop.OfferPending;
        return null;
    }

    public static bool Shows(long ringTs, long now, bool isContact, bool alreadyShown,
        long? newestFileTs, bool offerPending)
        => Dropped(ringTs, now, isContact, alreadyShown, newestFileTs, offerPending) is null;

    /// <summary>Whether the receiver connects for it: a contact or a group member, not blocked, while the message is fresh.</summary>
    public static bool Connects(long ringTs, long now, bool isContact, bool sharedGroup, bool blocked)
        => !blocked && (isContact || sharedGroup) && IsFresh(ringTs, now);

    public static bool Row(long ringTs, long now, bool isContact, long? newestFileTs, bool offerPending,
        bool blocked = false)
        => Dropped(ringTs, now, isContact, false, newestFileTs, offerPending, blocked) is null;

    public static bool SenderSends(long ringTs, long now) => IsFresh(ringTs, now);

    public static string RowText(string name) => $"{name} is sending you a file, connecting…";

    public static bool RowVisible(long ringTs, long now, bool offerArrived)
        => !offerArrived && IsFresh(ringTs, now);

    /// <summary>
    /// This is clamped at 0. For example, 100,000 ms after the prompt, 500,000 ms remain.
    /// </summary>
    public static long Remaining(long ringTs, long now) => Math.Max(0, FileRing.LifetimeMs - (now - ringTs));
}

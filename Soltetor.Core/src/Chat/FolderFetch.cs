namespace Soltetor.Core.Chat;

/// <summary>
/// What a tap on a folder in a chat does, and what the tile reads, worked
/// out from whether the saved copy is here, whether a fetch of it is already
/// under way, and whether nobody who has it is reachable.
/// </summary>
public static class FolderFetch
{
    /// <summary>
    /// The two timings are separate: this one bounds how long a fetch waits for a source, and
    /// RetryGapMs bounds how often a tap may start over.
    /// </summary>
    public const long SourceTimeoutMs = 60 * 1000;
    public const long RetryGapMs = 60 * 1000;

    public const string Getting = "Getting it…";
    public const string TryAgain = "Try again";

    public enum Status { Here, Getting, Waiting, NotHere }

    /// <summary>
    /// Order is precedence: a saved copy wins over a fetch under way, and a fetch under way wins
    /// over nobody being reachable.
    /// </summary>
    public static Status StatusOf(bool here, bool asking, bool unavailable) =>
        here ? Status.Here
             : asking ? Status.Getting
             : unavailable ? Status.Waiting : Status.NotHere;

    // Kept whole, so the tile reads as "Waiting for someone who has this
    // photo to come online" at a glance.
    public static string Waiting(string mime) =>
        "Waiting for someone who has this " +
            (mime is not null && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "photo"
             : mime is not null && mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? "video"
             : "file") +
            " to come online";

    /// <summary>The wait is bounded: once this much has passed with nothing
    /// arriving, the tap can run the whole thing again.</summary>
    public static bool SourceTimedOut(long askedAt, long now) =>
        now - askedAt >= SourceTimeoutMs;

    /// <summary>A tap retries once this much has passed since the last one. A
    /// first tap never waits on this.</summary>
    public static bool MayRetry(long? lastRetryAt, long now) =>
        lastRetryAt is not { } at || now - at >= RetryGapMs;
}
